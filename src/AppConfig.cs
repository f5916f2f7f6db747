using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Cappy {
    // 設定。%AppData%\Cappy\config.json に JSON で置く。
    internal class AppConfig {
        public string mode = "local";
        public string saveDir = "";
        public string copy = "image";
        public bool editAfterCapture;
        public bool notify = true;
        public bool shutterSound = true;
        public string hotkey = "Ctrl+Shift+1";
        public string server = "https://cappy.app";
        public string token = "";
        public string accountEmail = "";
        public string accountPlan = "";
        public bool openBrowser;
        public bool keepLocalCopy;

        private static string FilePath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cappy", "config.json"); }
        }

        // 読めない設定で起動できなくなるより、既定値で動くほうがよい。
        public static AppConfig Load() {
            try {
                if (File.Exists(FilePath)) return new JavaScriptSerializer().Deserialize<AppConfig>(File.ReadAllText(FilePath)) ?? new AppConfig();
            } catch (Exception) { }
            return new AppConfig();
        }

        // IO errors reach the caller, which decides whether to tell the user.
        public void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
        }

        public string GetToken() { return token ?? ""; }

        public void SetToken(string value) { token = value ?? ""; }

        // The library lists this folder and captures are saved into it, so it is created on use.
        [ScriptIgnore]
        public string SaveDirectory {
            get {
                string dir = String.IsNullOrEmpty(saveDir)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Cappy")
                    : Environment.ExpandEnvironmentVariables(saveDir);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Reads exactly what SettingsForm.HotkeyKeyDown records, such as "Ctrl+Shift+1" or "Alt+F5":
        /// the text is parsed, then written again by the same rules, and only a match counts.
        /// </summary>
        public static bool TryParseHotkey(string text, out uint modifiers, out Keys key) {
            modifiers = 0;
            key = Keys.None;
            if (String.IsNullOrEmpty(text)) return false;
            string[] parts = text.Split('+');
            foreach (string part in parts) {
                if (part == "Ctrl") modifiers |= 2;
                else if (part == "Shift") modifiers |= 4;
                else if (part == "Alt") modifiers |= 1;
            }
            string name = parts[parts.Length - 1];
            if (name.Length == 1 && name[0] >= '0' && name[0] <= '9') name = "D" + name;
            Keys parsed;
            if (modifiers == 0 || !Enum.TryParse(name, out parsed) || (parsed & Keys.Modifiers) != 0
                || parsed == Keys.ControlKey || parsed == Keys.ShiftKey || parsed == Keys.Menu
                || parsed == Keys.LWin || parsed == Keys.RWin) return false;
            if (HotkeyText((modifiers & 2) != 0, (modifiers & 4) != 0, (modifiers & 1) != 0, parsed) != text) { modifiers = 0; return false; }
            key = parsed;
            return true;
        }

        // How SettingsForm.HotkeyKeyDown writes a combination, and TryParseHotkey checks it.
        public static string HotkeyText(bool control, bool shift, bool alt, Keys key) {
            // Modifiers always come out in the order Ctrl, Shift, Alt. The Windows key is never
            // recorded.
            string combo = (control ? "Ctrl+" : "") + (shift ? "Shift+" : "")
                + (alt ? "Alt+" : "");
            // For example, Ctrl and Shift with Keys.D1 give "Ctrl+Shift+1". Other keys keep their enum
            // name, such as "F5" or "NumPad1".
            string name = key.ToString();       // Keys.D1 is named "D1" but means "1"
            if (key >= Keys.D0 && key <= Keys.D9) name = name.Substring(1);
            return combo + name;
        }
    }
}
