/*
 * Describes the server's version.json: release version, archive address, size and SHA-256, game
 * exe name, notes, Discord link, a moved address pointing to another manifest, and optional
 * launcher self-update info. Parse encodes the JSON text as UTF-8 and reads it with a fresh
 * DataContractJsonSerializer.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace GoreLauncher
{
    // version.json с сервера: что за версия, где архив и как его проверить.
    [DataContract]
    public class Manifest
    {
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "zip")] public string Zip;
        [DataMember(Name = "size")] public long Size;
        [DataMember(Name = "sha256")] public string Sha256;
        [DataMember(Name = "exe")] public string Exe;
        [DataMember(Name = "notes")] public string Notes;
        [DataMember(Name = "discord")] public string Discord;
        [DataMember(Name = "moved")] public string Moved;
        [DataMember(Name = "launcher")] public LauncherInfo Launcher;

        public static Manifest Parse(string json)
        {
            using (var m = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (Manifest)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(m);
        }
    }
}
