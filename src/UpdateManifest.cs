/*
 * Manifest data the tests serialize to JSON: versions, two base URLs, and file lists giving path,
 * SHA-256 and size.
 */
using System.Collections.Generic;

internal sealed class UpdateManifest
{
    public int schemaVersion;
    public string clientVersion;
    public string bootstrapBaseUrl;
    public List<UpdateFile> bootstrapFiles;
    public string baseUrl;
    public List<UpdateFile> files;
}

internal sealed class UpdateFile
{
    public string path;
    public string sha256;
    public long size;
}
