namespace Garbeza.Core;

public static class GarbezaProtocol
{
    /// <summary>
    /// The path starts with "/"; a client that joins it to a base address with a path trims it.
    /// The ids are escaped because they come from the caller's options.
    /// </summary>
    public static string BuildClientOperationPath(string apiId, string environmentId, string operation) =>
        $"/v1/client/{Uri.EscapeDataString(apiId)}/{Uri.EscapeDataString(environmentId)}/{operation}";
}
