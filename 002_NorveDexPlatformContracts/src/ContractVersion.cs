/*
 * Exposes the contracts version as a const, copied into callers at compile time.
 */
namespace NorveDex.Platform.Contracts
{
    public static class ContractVersion
    {
        public const string Version = "1.0.0";
    }
}
