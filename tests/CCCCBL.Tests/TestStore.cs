using System;
using System.IO;
using Xunit;

// The stand-ins hold process-wide state (store, settings, message filter).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class TestStore
{
    /// <summary>The library schema namespace the code writes packets in.</summary>
    public static readonly string Ns = Module1.CreateFamilyPackage().Objects[0].ObjectTypes[0].TypeNamespace;

    /// <summary>
    /// Writes the store XML into a new temp folder, points CONTENT_SERVER_STORE at it, drops the
    /// server's cache and returns the folder.
    /// </summary>
    public static string Use(string storeXml, string user = null)
    {
        string folder = Path.Combine(Path.GetTempPath(), "ccccbl-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string store = Path.Combine(folder, "store.xml");
        File.WriteAllText(store, storeXml);
        Environment.SetEnvironmentVariable("CONTENT_SERVER_STORE", store);
        Environment.SetEnvironmentVariable("CONTENT_SERVER_USER", user);
        Module1.InvalidateContentCache();
        return folder;
    }

    public static string Base64(string text) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
}
