/*
 * Keeps what the launcher remembers between runs (manifest address, installed version and exe,
 * chosen mode, notes, Discord link) and reads and writes it as JSON through one shared serializer.
 * Load returns a blank state with every field null when the file is missing. Save creates the
 * parent folder first, so the first save into a fresh data folder works.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace GoreLauncher
{
    // Что лаунчер помнит у игрока (launcher-state.json). Тот же формат у launcher.json рядом с exe.
    [DataContract]
    public class LocalState
    {
        [DataMember(Name = "manifestUrl")] public string ManifestUrl;
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "exe")] public string Exe;
        [DataMember(Name = "mode")] public string Mode;
        [DataMember(Name = "notes")] public string Notes;
        [DataMember(Name = "discord")] public string Discord;

        private static readonly DataContractJsonSerializer Json = new DataContractJsonSerializer(typeof(LocalState));

        // Файла ещё нет (первый запуск) — пустое состояние.
        public static LocalState Load(string path)
        {
            if (!File.Exists(path)) return new LocalState();
            using (var f = File.OpenRead(path)) return (LocalState)Json.ReadObject(f);
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // File.Create truncates an existing file, so the new JSON fully replaces the old
            // contents.
            using (var f = File.Create(path)) Json.WriteObject(f, this);
        }
    }
}
