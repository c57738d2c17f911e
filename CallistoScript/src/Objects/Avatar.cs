/*
 * Holds an avatar as encoded image bytes plus a flag that scripts read as `ready`. The bytes come
 * from a file in the current script's data folder, from raw bytes, or from an IUser. Each effect
 * method decodes the bytes into a Bitmap, applies a transform, encodes the result as JPEG and
 * replaces the stored bytes. It returns false when the avatar is not ready. `save` writes the
 * current bytes back under the script's data folder.
 */
using System;
using System.Linq;
using System.Drawing;
using System.IO;
using smnetjs;

using ICallisto;

namespace CallistoScript.Objects
{
    class Avatar
    {
        private byte[] _image;
        private bool _ready = false;

        public bool ready
        {
            get { return _ready; }
        }
        internal byte[] ImageData { get { return _image; } }

        /// <summary>
        /// A null argument gives an avatar that is not ready; a rejected name or a failed load
        /// leaves it not ready too, since LoadLocalImage sets the flag only on success.
        /// </summary>
        public Avatar(string arg) { if (arg != null) LoadLocalImage(arg); else _ready = false; }
        /// <summary>
        /// Ready exactly when the bytes are non-null; they are not checked to be an image, so a
        /// later effect can still fail to decode them.
        /// </summary>
        internal Avatar(byte[] raw) { _image = raw; _ready = (_image != null); }

        internal Avatar(IUser userobj) { _image = userobj.Avatar; _ready = (_image != null); }

        /// <summary>
        /// Two avatars that are both not ready count as equal, and two ready ones are compared byte
        /// by byte. A mixed pair or a non-Avatar argument gives false.
        /// </summary>
        public bool equals(Object args)
        {
            if (args is Avatar)
            {
                if (!((Avatar)args)._ready && !this._ready) return true;
                if (((Avatar)args)._ready && this._ready) return ((Avatar)args)._image.SequenceEqual(this._image);
            }
            return false;
        }

        /// <summary>
        /// Rotates the picture by 180 degrees. Unlike the other effects, there is no try block
        /// here, so a decode or encode failure reaches the caller as an exception.
        /// </summary>
        public bool invert()
        {
            if (_ready)
            {
                Bitmap x = new Bitmap(new MemoryStream(this._image));
                x.RotateFlip(RotateFlipType.Rotate180FlipNone);

                MemoryStream s = new MemoryStream();
                // Every effect saves as JPEG, so a PNG input comes out as JPEG and repeated
                // effects stack lossy compression.
                x.Save(s, System.Drawing.Imaging.ImageFormat.Jpeg);
                this._image = s.ToArray();
                x.Dispose();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The conversion happens in place on the decoded bitmap; any exception turns into a false
        /// return and leaves the stored bytes unchanged.
        /// </summary>
        public bool gray()
        {   
            if (_ready)
            {
                try
                {
                    Bitmap x = new Bitmap(new MemoryStream(this._image));
                    AvatarEffects.GrayScale(x);

                    MemoryStream s = new MemoryStream();
                    x.Save(s, System.Drawing.Imaging.ImageFormat.Jpeg);
                    this._image = s.ToArray();
                    x.Dispose();
                    return true;
                }
                catch { return false; }
            }
            return false;
        }

        public bool expand()
        {
            if (_ready)
            {
                try
                {
                    // The stored bytes are replaced only after the save succeeds, so a failure
                    // anywhere keeps the previous image.
                    Bitmap x = new Bitmap(new MemoryStream(this._image));
                    AvatarEffects.Sphere(x, false);

                    MemoryStream s = new MemoryStream();
                    x.Save(s, System.Drawing.Imaging.ImageFormat.Jpeg);
                    this._image = s.ToArray();
                    x.Dispose();
                    return true;
                }
                catch { return false; }
            }
            return false;
        }

        public bool deform()
        {
            if (_ready)
            {
                try
                {
                    Bitmap x = new Bitmap(new MemoryStream(this._image));
                    AvatarEffects.TimeWarp(x, 3, true);

                    MemoryStream s = new MemoryStream();
                    x.Save(s, System.Drawing.Imaging.ImageFormat.Jpeg);
                    this._image = s.ToArray();
                    x.Dispose();
                    return true;
                }
                catch { return false; }
            }
            return false;
        }

        public bool blur()
        {
            if (_ready)
            {
                try
                {
                    Bitmap x = new Bitmap(new MemoryStream(this._image));
                    // Blur returns a new Bitmap, so the decoded one is kept in `decoded` and
                    // disposed, and x then refers to the blurred result.
                    Bitmap decoded = x;
                    x = AvatarEffects.Blur(x, new Rectangle(0, 0, x.Width, x.Height), 2);
                    decoded.Dispose();

                    MemoryStream s = new MemoryStream();
                    x.Save(s, System.Drawing.Imaging.ImageFormat.Jpeg);
                    this._image = s.ToArray();
                    x.Dispose();
                    return true;
                }
                catch { return false; }
            }
            return false;
        }

        /// <summary>
        /// The name must be longer than 2 characters and contain no "..", slash, backslash or
        /// space, so the write stays a single file in the data folder. For example, "me.jpg"
        /// passes, "a b.jpg" fails for the space and "ab" fails for length.
        /// </summary>
        public bool save(Object filename)
        {
            string[] illegals = { "..", "/", "\\", " " };
            if (filename.ToString().Length > 2 &&
                illegals.Count(x => filename.ToString().Contains(x)) == 0)
            {
                if (_image != null)
                {
                    try
                    {
                        // The data folder is created on first use.
                        if (!Directory.Exists(Callisto.DataPath + ScriptPool.CurrentScript + "\\data"))
                            Directory.CreateDirectory(Callisto.DataPath + ScriptPool.CurrentScript + "\\data");

                        File.WriteAllBytes(Callisto.DataPath + ScriptPool.CurrentScript + "\\data\\" + filename, _image);
                        return true;
                    }
                    catch (Exception x)
                    {
                        // On a write failure the message is printed and the method falls through
                        // to return false.
                        Callisto.Print(x.Message);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same name rules as save and reads the file from the current script's data
        /// folder. It draws the picture onto a 48x48 canvas with bicubic interpolation, ignoring
        /// the aspect ratio, and keeps the JPEG encoding of that canvas.
        /// </summary>
        private void LoadLocalImage(string filename)
        {
            string[] illegals = { "..", "/", "\\", " " };
            if (filename.Length > 2 &&
                illegals.Count(x => filename.Contains(x)) == 0)
            {
                try
                {
                    byte[] buf = File.ReadAllBytes(Callisto.DataPath + ScriptPool.CurrentScript + "\\data\\" + filename);
                    Bitmap i = new Bitmap(new MemoryStream(buf));

                    Bitmap x = new Bitmap(48, 48);
                    Graphics g = Graphics.FromImage(x);

                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(i, new RectangleF(0, 0, 48, 48));

                    MemoryStream s = new MemoryStream();
                    x.Save(s, System.Drawing.Imaging.ImageFormat.Jpeg);

                    buf = s.ToArray();

                    s.Flush();
                    s.Close();
                    g.Dispose();
                    x.Dispose();
                    i.Dispose();

                    // Bytes and flag are set together only after every step succeeded; the empty
                    // catch below leaves both at their earlier values.
                    this._image = buf;
                    this._ready = true;
                }
                catch { }
            }
        }
    }
}
