// The icons, the tray icon and the shutter sound are art that is missing here: each is a blank
// placeholder of the asked size until the art is added.
using System.Drawing;

namespace Cappy {
    static class Icons {
        public static Bitmap Render(string name, Color color, int size) {
            return new Bitmap(size, size);
        }
    }

    static class AppIcon {
        public static Icon Small() {
            using (var bmp = new Bitmap(16, 16)) return Icon.FromHandle(bmp.GetHicon());
        }
    }

    static class Sound {
        // The shutter sound is missing art, so the capture stays silent until it is added. (A blank
        // WAV is no stand-in: Mono's SoundPlayer spins for ever where there is no audio device.)
        public static void PlayShutter() { }
    }
}
