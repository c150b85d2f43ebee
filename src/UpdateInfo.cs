/*
 * Models the signed update notice: an envelope of base64 payload and signature, and the payload's
 * version, build, installer path, size, SHA-256 and notes.
 */
namespace Feijian {
internal sealed class UpdateEnvelope {
    public string payload { get; set; }
    public string signature { get; set; }
}

internal sealed class UpdateInfo {
    public int schema { get; set; }
    public string platform { get; set; }
    public string version { get; set; }
    public int build { get; set; }
    public string path { get; set; }
    public long size { get; set; }
    public string sha256 { get; set; }
    public string notes { get; set; }
}
}
