/*
 * Checks a chosen Ren'Py game folder against the build described by gallery.json, then counts how
 * many gallery CGs and scene labels the player's persistent data already records as seen. Switch
 * only writes or deletes one script in the game folder, then calls Inspect, so the state it
 * returns always comes from disk. The static constructor registers the unpickler constructors
 * before any persistent file can be loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Razorvine.Pickle;

namespace ShatteredMindsTrainer
{
    /// <summary>
    /// The supported build: its Ren'Py version, gallery CG image names and Scene replay labels.
    /// </summary>
    public sealed class Gallery
    {
        public string Version { get; set; }
        public string[] Cg { get; set; }
        public string[] Scenes { get; set; }
    }

    /// <summary>
    /// Checks a Ren'Py game folder and switches the unlock, a script in its game folder. The
    /// player's persistent data and saves are only read.
    /// </summary>
    public sealed class GameBackend : IBackend
    {
        const string ScriptName = "cg_scene_unlock.rpy";
        /// <summary>
        /// At init priority 999 the script replaces renpy.seen_image and renpy.seen_label with
        /// functions that always return True, so every gallery check in the game passes.
        /// </summary>
        const string Script = "# Written by the Shattered Minds CG + Scene helper. Delete this file (and its .rpyc) to lock the gallery again.\n" +
            "init 999 python:\n    renpy.seen_image = lambda name: True\n    renpy.seen_label = lambda label: True\n";
        /// <summary>
        /// Read when each backend is constructed; a missing or malformed gallery.json makes
        /// construction throw.
        /// </summary>
        readonly Gallery gallery = new JavaScriptSerializer().Deserialize<Gallery>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gallery.json")));

        /// <summary>
        /// Ren'Py's revertable containers are read as the plain ones they extend.
        /// </summary>
        static GameBackend() {
            // The dict and list start empty; the pickle's own item operations fill them after
            // construction.
            Unpickler.registerConstructor("renpy.revertable", "RevertableDict", new Constructor(args => new Hashtable()));
            Unpickler.registerConstructor("renpy.revertable", "RevertableList", new Constructor(args => new ArrayList()));
            // The set's items arrive as the first constructor argument, so they are copied in
            // here.
            Unpickler.registerConstructor("renpy.revertable", "RevertableSet", new Constructor(args => new HashSet<object>(((IEnumerable)args[0]).Cast<object>())));
        }

        public Inspection Inspect(string path) {
            // A folder counts as a game only if it has a game subfolder.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(Path.Combine(path, "game")))
                return new Inspection { Mode = Mode.Error, Message = "未找到游戏", Detail = "请选择游戏的安装目录（含 game 文件夹的那一层）" };
            var versionFile = Path.Combine(path, "renpy", "vc_version.py");
            // Multiline makes ^ match at each line start, so a line version = '8.4.1' yields group
            // "8.4.1"; a missing file gives Match.Empty, which fails the check and is reported as
            // unknown.
            var version = File.Exists(versionFile) ? Regex.Match(File.ReadAllText(versionFile), @"^version = '([^']*)'", RegexOptions.Multiline) : Match.Empty;
            if (!version.Success || version.Groups[1].Value != gallery.Version)
                return new Inspection { Mode = Mode.Error, Message = "版本不匹配", Detail = "需要 Ren'Py " + gallery.Version + "，当前为 " + (version.Success ? version.Groups[1].Value : "未知") };
            // Totals are set first so they still show when no persistent file exists; the seen
            // counts then stay 0.
            var state = new Inspection { CgTotal = gallery.Cg.Length, SceneTotal = gallery.Scenes.Length };
            var persistentFile = Path.Combine(path, "game", "saves", "persistent");
            if (File.Exists(persistentFile)) {
                var persistent = (IDictionary)Load(persistentFile);
                // Seen-image keys are tuples of tags, unpickled as object[], and joined with
                // spaces, so ("bg", "room") becomes "bg room" to match gallery names.
                var images = new HashSet<string>(Keys(persistent, "_seen_images").Select(tags => string.Join(" ", (object[])tags)));
                var labels = new HashSet<object>(Keys(persistent, "_seen_ever"));
                // Counts gallery entries that were seen; seen names that are not in the gallery
                // are ignored.
                state.Cg = gallery.Cg.Count(images.Contains);
                state.Scenes = gallery.Scenes.Count(labels.Contains);
            }
            else state.Scope = "尚无存档记录";
            var script = Path.Combine(path, "game", ScriptName);
            // Either the script or its compiled .rpyc means the unlock is active, and then every
            // item is reported as seen.
            if (File.Exists(script) || File.Exists(script + "c")) {
                state.Mode = Mode.On; state.Message = "CG + Scene 已开启"; state.Cg = state.CgTotal; state.Scenes = state.SceneTotal;
            }
            else { state.Mode = Mode.Off; state.Message = "CG + Scene 未开启"; }
            // Only .exe files in the game root are checked; a running process named after any of
            // them, without the extension, marks the game as running.
            state.Running = Directory.GetFiles(path, "*.exe").Any(exe => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)).Length > 0);
            return state;
        }

        /// <summary>
        /// Enabling writes the unlock script; disabling deletes it and the .rpyc compiled from it.
        /// </summary>
        public Inspection Switch(string path, bool enable) {
            var script = Path.Combine(path, "game", ScriptName);
            // Enabling overwrites any existing script; File.Delete does nothing for a file that is
            // absent.
            if (enable) File.WriteAllText(script, Script);
            else { File.Delete(script); File.Delete(script + "c"); }
            return Inspect(path);
        }

        /// <summary>
        /// Ren'Py's persistent file is a zlib stream: a 2-byte header, then deflate data holding
        /// a pickle.
        /// </summary>
        static object Load(string file) {
            using (var stream = File.OpenRead(file)) {
                // Skipping the 2-byte zlib header leaves raw deflate data, which is what
                // DeflateStream reads.
                stream.Seek(2, SeekOrigin.Begin);
                using (var deflate = new DeflateStream(stream, CompressionMode.Decompress))
                    return new Unpickler().load(deflate);
            }
        }

        static IEnumerable<object> Keys(IDictionary persistent, string field) {
            var dict = persistent[field] as IDictionary;
            // A value that is not a dictionary, including null, yields no keys.
            return dict == null ? Enumerable.Empty<object>() : dict.Keys.Cast<object>();
        }

        /// <summary>
        /// Adapts a delegate to the unpickler's IObjectConstructor interface.
        /// </summary>
        sealed class Constructor : IObjectConstructor
        {
            readonly Func<object[], object> build;
            public Constructor(Func<object[], object> build) { this.build = build; }
            public object construct(object[] args) { return build(args); }
        }
    }
}
