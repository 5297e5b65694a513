/*
 * Defines two enums: FeatureZone with explicit values, and ExecutionMode numbered implicitly from
 * 0 to 2.
 */
namespace EnvOptimizer.Core.Models;

public enum FeatureZone
{
    /// <summary>
    /// Zero, so an uninitialized FeatureZone is Free.
    /// </summary>
    Free = 0,
    Member = 1
}

public enum ExecutionMode
{
    Native,
    Batch,
    Url
}
