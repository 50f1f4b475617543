/*
 * Immutable record with value equality, bundling a contacts outcome with Vcf text, count, message
 * and a Detail that defaults to null.
 */
namespace PhoneProgrammer.Adb;

public sealed record ContactsResult(
    ContactsOutcome Outcome,
    string Vcf,
    int Count,
    string Message,
    string? Detail = null);
