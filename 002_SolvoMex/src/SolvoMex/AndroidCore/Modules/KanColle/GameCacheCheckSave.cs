using System.Collections.Generic;
using System.IO;
using LitJson;

namespace SolvoMex.AndroidCore.Modules.KanColle
{
    /// <summary>
    /// The record of the cache files found good, with the size and time they had then, kept as
    /// JSON ({"local path": {"size": n, "mtime": unix seconds}}) so the next scan can trust them
    /// without reading them again.
    /// </summary>
    internal class GameCacheCheckSave
    {
        readonly string path;
        Dictionary<string, KeyValuePair<int, uint>> files = new Dictionary<string, KeyValuePair<int, uint>>();

        public GameCacheCheckSave(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Reads the record; a missing or broken one counts as empty.
        /// </summary>
        public void Load()
        {
            New();
            try
            {
                var saved = JsonMapper.ToObject(File.ReadAllText(path));
                foreach (var file in saved.Keys)
                {
                    files[file] = new KeyValuePair<int, uint>((int)saved[file]["size"], (uint)(long)saved[file]["mtime"]);
                }
            }
            catch
            {
            }
        }

        public void New()
        {
            files = new Dictionary<string, KeyValuePair<int, uint>>();
        }

        public void Save()
        {
            var saved = new JsonData();
            saved.SetJsonType(JsonType.Object);
            foreach (var file in files)
            {
                saved[file.Key] = new JsonData();
                saved[file.Key]["size"] = file.Value.Key;
                saved[file.Key]["mtime"] = file.Value.Value;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, saved.ToJson());
        }

        /// <summary>
        /// True when the file was recorded good with this size and time.
        /// </summary>
        public bool Check(string file, int size, uint mtime)
        {
            KeyValuePair<int, uint> recorded;
            return files.TryGetValue(file, out recorded) && recorded.Key == size && recorded.Value == mtime;
        }

        public void Set(string file, int size, uint mtime)
        {
            files[file] = new KeyValuePair<int, uint>(size, mtime);
        }
    }
}
