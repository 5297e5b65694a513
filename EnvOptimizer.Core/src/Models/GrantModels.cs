/*
 * Two request records each pair an account string with a plan string.
 */
namespace EnvOptimizer.Core.Models;

public sealed record AccountGrantRequest(string Account, string Plan);

public sealed record SubscribeRequest(string Account, string Plan);
