/*
 * Checks Updates.Parse and Updates.VerifyFile against envelopes built as the server builds them: a
 * JSON object whose payload is base64 UTF-8 JSON of the update fields and whose signature is an
 * RSA SHA-256 signature over those payload bytes. A notice for 1.4.3 build 11 must give an
 * UpdateInfo and one for 1.4.2 build 10 must give null, and each broken notice must throw with its
 * own message. VerifyFile is checked against a three-byte file and against the same file with one
 * byte changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Feijian.Tests {
public class UpdatesTests {
    /// <summary>
    /// Parse accepts this value with no file behind it, so only its form counts: 64 lowercase hex
    /// digits.
    /// </summary>
    private const string Hash = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";

    // An envelope as the server sends it, signed with stubs/feijian-drop/update-key.xml; tamper
    // changes the payload after signing.
    private static byte[] Notice(string version, int build, Action<Dictionary<string, object>> change = null, bool tamper = false) {
        var info = new Dictionary<string, object> { { "schema", 1 }, { "platform", "windows" }, { "version", version }, { "build", build }, { "path", "/updates/Feijian-" + version + ".msi" }, { "size", 3 }, { "sha256", Hash }, { "notes", "说明" } };
        if (change != null) { change(info); }
        var serializer = new JavaScriptSerializer();
        byte[] payload = Encoding.UTF8.GetBytes(serializer.Serialize(info));
        using (var rsa = new RSACryptoServiceProvider()) {
            // update-key.xml is read from the test output folder and holds the private key, so
            // these envelopes verify against the public half in tests/BuildConfig.cs.
            rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-key.xml")));
            byte[] signature = rsa.SignData(payload, "SHA256");
            // Flips the low bit of the second-last payload byte after signing, so the bytes sent
            // differ by one bit from the bytes signed.
            if (tamper) { payload[payload.Length - 2] ^= 1; }
            return Encoding.UTF8.GetBytes(serializer.Serialize(new Dictionary<string, string> { { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(signature) } }));
        }
    }

    [Fact]
    public void NewerSignedNoticeGivesTheUpdateAndTheInstalledOneNone() {
        UpdateInfo update = Updates.Parse(Notice("1.4.3", 11));
        Assert.Equal("/updates/Feijian-1.4.3.msi", update.path);
        Assert.Equal(Hash, update.sha256);
        Assert.Null(Updates.Parse(Notice("1.4.2", 10)));
    }

    [Fact]
    public void NoticesBreakingTheRulesAreRefused() {
        // Each envelope is paired with the exact message Parse must throw; the first has no
        // signature field at all.
        var refused = new Dictionary<byte[], string> {
            { Encoding.UTF8.GetBytes("{\"payload\":\"e30=\"}"), "更新签名缺失。" },
            { Notice("1.4.3", 11, null, true), "更新签名校验失败。" },
            { Notice("1.4.3", 10), "更新版本与构建号不一致。" },
            { Notice("1.4.1", 11), "更新版本与构建号不一致。" },
            { Notice("1.4.2", 11), "更新版本与构建号不一致。" },
            { Notice("1.4.3", 11, i => i["path"] = "/updates/Feijian-1.4.4.msi"), "更新信息格式无效。" },
            { Notice("1.4.3", 11, i => i["sha256"] = Hash.ToUpperInvariant()), "更新信息格式无效。" },
            { Notice("1.4.3", 11, i => i["size"] = 0), "更新信息格式无效。" },
            { Notice("1.4.03", 11), "更新信息格式无效。" }
        };
        foreach (KeyValuePair<byte[], string> notice in refused) {
            // ThrowsAny accepts any exception type, so only the message tells these cases apart.
            Assert.Equal(notice.Value, Assert.ThrowsAny<Exception>(() => Updates.Parse(notice.Key)).Message);
        }
    }

    [Fact]
    public void VerifyFileAcceptsThePublishedFileOnly() {
        string file = Path.GetTempFileName();
        try {
            File.WriteAllBytes(file, Encoding.ASCII.GetBytes("msi"));
            // Only size and sha256 are set, both taken from the file's own three bytes.
            var info = new UpdateInfo { size = 3, sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant() };
            Assert.True(Updates.VerifyFile(file, info));
            // The size stays 3 with one byte changed, so the refusal comes from the hash and not
            // the length.
            File.WriteAllBytes(file, Encoding.ASCII.GetBytes("msj"));
            Assert.False(Updates.VerifyFile(file, info));
        } finally { File.Delete(file); }
    }
}
}
