/*
 * Outcome of a manifest check: verdict, signature state, token pair and failures.
 */
namespace EnvOptimizer.Core.Security;

public sealed record IntegrityReport(
    bool Ok,
    bool SignatureOk,
    string CrossTokenExpected,
    string CrossTokenActual,
    IReadOnlyList<IntegrityFailure> Failures);
