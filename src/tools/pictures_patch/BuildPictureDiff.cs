/*
 * Installs an image patch into data/picture.lib beside the executable, after checking that
 * malie.exe and the archive exist. It accepts the archive only if it already has the patched hash
 * or matches the size and hash in an embedded JSON manifest. It then writes the install directory
 * and default settings into the current user's registry under a key named from malie.ini. An
 * unpatched archive is backed up and overwritten in place record by record, then verified, with
 * the backup restored on any failure. Every error ends in an error message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Property names match the JSON keys exactly, because JavaScriptSerializer binds by name.
/// </summary>
internal class Manifest { public long archive_size { get; set; } public string archive_sha256 { get; set; } public List<Record> records { get; set; } }
/// <summary>
/// One region of the archive: payload is Base64 bytes written at offset, and the rest of capacity
/// is zero-filled.
/// </summary>
internal class Record { public long offset { get; set; } public int capacity { get; set; } public string payload { get; set; } }

internal static class Program
{
    private const string Title = "翻译补丁";
    private const string PatchedHash = "2fbc4943bfee891d68e80da504adbdcac1fe2958e5b9cef64ed66a300e4bd24b";

    [STAThread]
    private static void Main()
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        var target = Path.Combine(root, "data", "picture.lib");
        var backup = target + ".original.bak";
        try
        {
            if (!File.Exists(Path.Combine(root, "malie.exe")) || !File.Exists(target))
                throw new Exception("请把本程序放到游戏根目录，与 malie.exe 同级。");
            var patch = LoadPatch();
            var current = Hash(target);
            // An already patched archive passes without the size check. Otherwise both the length
            // and the lowercase hash must match the manifest.
            if (current != PatchedHash && (new FileInfo(target).Length != patch.archive_size || current != patch.archive_sha256.ToLowerInvariant()))
                throw new Exception("picture.lib 不是本补丁支持的原版。\r\n\r\nSHA-256：" + current.ToUpperInvariant());
            // This runs even when the archive is already patched, so rerunning the tool still
            // repairs the registry entries.
            WriteInstallDirectory(root);
            if (current != PatchedHash)
            {
                // An existing backup is kept, not overwritten, and is verified on the next line so
                // a stale or wrong backup stops the install.
                if (!File.Exists(backup)) File.Copy(target, backup);
                if (Hash(backup) != patch.archive_sha256.ToLowerInvariant())
                    throw new Exception("现有备份不是正确的原版：\r\n" + backup);
                // Apply writes in place, so a partial write or a hash mismatch triggers a restore
                // from the verified backup before rethrowing.
                try { Apply(target, patch); if (Hash(target) != PatchedHash) throw new Exception("封包后的文件校验失败。"); }
                catch { File.Copy(backup, target, true); throw; }
            }
            MessageBox.Show("补丁安装成功。", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private static void WriteInstallDirectory(string root)
    {
        var fullRoot = Path.GetFullPath(root);
        // Ensures a trailing separator, so "C:\Game" is stored as "C:\Game\".
        if (!fullRoot.EndsWith(Path.DirectorySeparatorChar.ToString())) fullRoot += Path.DirectorySeparatorChar;
        var malieIni = Path.Combine(root, "malie.ini");
        var brand = ReadIniValue(malieIni, "BRAND");
        if (brand.Length == 0) throw new Exception("无法从 malie.ini 读取游戏注册表信息。");
        // The same values are written under two title spellings, each as its own subkey.
        WriteGameKey(brand, "群青の空を越えて", fullRoot);
        WriteGameKey(brand, "孮惵偺嬻傪墇偊偰", fullRoot);
    }

    private static void WriteGameKey(string brand, string title, string installDirectory)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\" + brand + @"\" + title))
        {
            if (key == null) throw new Exception("无法写入游戏注册表信息。");
            key.SetValue("InstallDir", installDirectory, RegistryValueKind.String);
            SetDefault(key, "MessageSpeed", "5");
            SetDefault(key, "MessageOpacity", "60");
            SetDefault(key, "FontFace", "ＭＳ ゴシック");
            SetDefault(key, "FullScreen", "TRUE");
            SetDefault(key, "SkipReadOnly", "TRUE");
            SetDefault(key, "AutoSave", "TRUE");
            SetDefault(key, "IsAutoMSG", "FALSE");
            SetDefault(key, "InputComment", "TRUE");
            SetDefault(key, "AutoDefaultWaitTime", "200");
            SetDefault(key, "AutoOneCharWaitTime", "15");
            SetDefault(key, "AutoSaveDataNum", "0");
            SetDefault(key, "QuiqSaveDataNum", "0");
            SetDefault(key, "NewFileIndex", "-1");
        }
    }

    private static void SetDefault(RegistryKey key, string name, string value)
    {
        var existing = key.GetValue(name);
        // Only missing or empty values are filled, so settings the player already has are
        // preserved.
        if (existing == null || existing.ToString().Length == 0) key.SetValue(name, value, RegistryValueKind.String);
    }

    private static string ReadIniValue(string path, string name)
    {
        // Reads as code page 932 (Shift-JIS) and ignores sections. The first key match wins, and a
        // line starting with '=' is skipped.
        foreach (var rawLine in File.ReadAllLines(path, Encoding.GetEncoding(932)))
        {
            var equals = rawLine.IndexOf('=');
            if (equals > 0 && rawLine.Substring(0, equals).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return rawLine.Substring(equals + 1).Trim();
        }
        // Returns an empty string when the key is absent, which WriteInstallDirectory treats as an
        // error.
        return "";
    }

    private static Manifest LoadPatch()
    {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("picture_overlays.json"))
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            var serializer = new JavaScriptSerializer();
            // The default JSON length limit is raised because the Base64 payloads can make the
            // manifest large.
            serializer.MaxJsonLength = int.MaxValue;
            return serializer.Deserialize<Manifest>(reader.ReadToEnd());
        }
    }

    private static void Apply(string path, Manifest patch)
    {
        var blank = new byte[8192];
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
        {
            foreach (var r in patch.records)
            {
                var data = Convert.FromBase64String(r.payload);
                // Rejects payloads larger than their slot and ranges outside the original archive
                // size, before anything is written for that record.
                if (data.Length > r.capacity || r.offset < 0 || r.offset + r.capacity > patch.archive_size)
                    throw new Exception("图片差分数据无效。");
                stream.Position = r.offset;
                stream.Write(data, 0, data.Length);
                // Zero-fills the tail in chunks of at most 8192 bytes. For example, capacity 20000
                // with a 1000-byte payload writes 8192, 8192, then 2616 zeros.
                for (var remaining = r.capacity - data.Length; remaining > 0; )
                {
                    var count = Math.Min(remaining, blank.Length);
                    stream.Write(blank, 0, count);
                    remaining -= count;
                }
            }
            // Flushes through to disk, so the hash check that follows reads the written bytes.
            stream.Flush(true);
        }
    }

    private static string Hash(string path)
    {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(path))
        {
            var bytes = sha.ComputeHash(stream);
            var result = new StringBuilder(64);
            // Produces 64 lowercase hex characters, matching the lowercased manifest hash and the
            // PatchedHash constant.
            foreach (var value in bytes) result.Append(value.ToString("x2"));
            return result.ToString();
        }
    }
}
