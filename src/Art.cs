// The icons, the tray icon and the shutter sound are art that is missing here: each is a blank
// placeholder of the asked size until the art is added.
using System;
using System.Drawing;
using System.IO;
using System.Media;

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
        // 0.1 s of silence as 8 kHz 8-bit mono WAV.
        public static void PlayShutter() {
            try {
                var wav = new MemoryStream();
                var w = new BinaryWriter(wav);
                int samples = 800;
                w.Write(new[] { 'R', 'I', 'F', 'F' }); w.Write(36 + samples);
                w.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' }); w.Write(16);
                w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
                w.Write(new[] { 'd', 'a', 't', 'a' }); w.Write(samples);
                for (int i = 0; i < samples; i++) w.Write((byte)128);
                wav.Position = 0;
                new SoundPlayer(wav).Play();
            } catch (Exception) {
                // No audio device: the capture goes on silently.
            }
        }
    }
}
