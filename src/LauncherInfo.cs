/*
 * Holds the launcher's own newest version, download address and SHA-256, read from the manifest's
 * launcher object.
 */
using System.Runtime.Serialization;

namespace GoreLauncher
{
    // Свежая версия самого лаунчера из version.json.
    [DataContract]
    public class LauncherInfo
    {
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "url")] public string Url;
        [DataMember(Name = "sha256")] public string Sha256;
    }
}
