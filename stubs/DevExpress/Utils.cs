// Stand-in for the DevExpress WinForms library (not the vendor's code): appearance settings,
// image collections, the localizer base, the image gallery and the look-and-feel object.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DevExpress.Utils
{
    public enum DefaultBoolean
    {
        Default,
        True,
        False
    }

    public enum WordWrap
    {
        Default,
        Wrap
    }

    public enum FormatType
    {
        None
    }

    public enum Locations
    {
        Default,
        Top,
        Left
    }

    /// <summary>
    /// Font and colours of one element. Setting a value switches its Use... option on (an empty
    /// colour or a null font switches it off); only values whose option is on are applied, the
    /// rest come from the parent control.
    /// </summary>
    public class AppearanceObject
    {
        private Color backColor;
        private Color foreColor;
        private Font font;

        internal AppearanceObject()
        {
            Options = new AppearanceOptions(this);
            TextOptions = new TextOptions(this);
        }

        public AppearanceOptions Options { get; }

        public TextOptions TextOptions { get; }

        public Color BackColor
        {
            get => backColor;
            set { backColor = value; Options.useBackColor = !value.IsEmpty; OnChanged(); }
        }

        public Color ForeColor
        {
            get => foreColor;
            set { foreColor = value; Options.useForeColor = !value.IsEmpty; OnChanged(); }
        }

        public Font Font
        {
            get => font;
            set { font = value; Options.useFont = value != null; OnChanged(); }
        }

        /// <summary>Raised whenever a value or an option changes, so the owner can repaint.</summary>
        internal event EventHandler Changed;

        internal void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);

        internal bool WrapsText => Options.UseTextOptions && TextOptions.WordWrap == WordWrap.Wrap;

        /// <summary>Copies the values in use to a WinForms control; unused ones fall back to the parent's.</summary>
        internal void ApplyTo(Control control)
        {
            control.Font = Options.UseFont ? font : null;
            control.ForeColor = Options.UseForeColor ? foreColor : Color.Empty;
            control.BackColor = Options.UseBackColor ? backColor : Color.Empty;
        }
    }

    public class AppearanceOptions
    {
        private readonly AppearanceObject owner;
        internal bool useBackColor;
        internal bool useForeColor;
        internal bool useFont;
        internal bool useTextOptions;

        internal AppearanceOptions(AppearanceObject owner)
        {
            this.owner = owner;
        }

        public bool UseBackColor
        {
            get => useBackColor;
            set { useBackColor = value; owner.OnChanged(); }
        }

        public bool UseForeColor
        {
            get => useForeColor;
            set { useForeColor = value; owner.OnChanged(); }
        }

        public bool UseFont
        {
            get => useFont;
            set { useFont = value; owner.OnChanged(); }
        }

        public bool UseTextOptions
        {
            get => useTextOptions;
            set { useTextOptions = value; owner.OnChanged(); }
        }
    }

    public class TextOptions
    {
        private readonly AppearanceObject owner;
        private WordWrap wordWrap;

        internal TextOptions(AppearanceObject owner)
        {
            this.owner = owner;
        }

        public WordWrap WordWrap
        {
            get => wordWrap;
            set
            {
                wordWrap = value;
                owner.Options.useTextOptions = value != WordWrap.Default;
                owner.OnChanged();
            }
        }
    }

    public class FormatInfo
    {
        public FormatType FormatType { get; set; }
    }

    /// <summary>A list of images of one size. No image gallery exists here, so missing images are blank.</summary>
    public class ImageCollection : Component, ISupportInitialize
    {
        public ImageCollection(IContainer container)
        {
            container?.Add(this);
            Images = new ImageCollectionImages(this);
        }

        public Size ImageSize { get; set; } = new Size(16, 16);

        public ImageCollectionImages Images { get; }

        /// <summary>Inserts a gallery image under a key name at the given index (appended when past the end).</summary>
        public void InsertGalleryImage(string name, string id, Image image, int index)
        {
            Images.Insert(index, image ?? BlankImage.Create(ImageSize), name);
        }

        void ISupportInitialize.BeginInit() { }

        void ISupportInitialize.EndInit() { }
    }

    public class ImageCollectionImages
    {
        private readonly ImageCollection owner;
        private readonly List<Image> images = new List<Image>();
        private readonly List<string> keys = new List<string>();

        internal ImageCollectionImages(ImageCollection owner)
        {
            this.owner = owner;
        }

        /// <summary>The image at the index, or a blank image of the collection's size when there is none.</summary>
        public Image this[int index]
        {
            get
            {
                if (index >= 0 && index < images.Count && images[index] != null)
                    return images[index];
                return BlankImage.Create(owner.ImageSize);
            }
        }

        public void SetKeyName(int index, string name)
        {
            if (index >= 0 && index < keys.Count)
                keys[index] = name;
        }

        internal void Insert(int index, Image image, string name)
        {
            if (index < 0 || index > images.Count) index = images.Count;
            images.Insert(index, image);
            keys.Insert(index, name);
        }
    }

    /// <summary>Makes the transparent placeholder images that stand in for gallery pictures.</summary>
    internal static class BlankImage
    {
        private static readonly Regex SizeInName = new Regex(@"_(\d+)x(\d+)\.", RegexOptions.IgnoreCase);

        internal static Image Create(Size size)
        {
            int w = size.Width > 0 ? size.Width : 16;
            int h = size.Height > 0 ? size.Height : 16;
            return new Bitmap(w, h);
        }

        /// <summary>Reads a size such as "_32x32." from an image id; 16x16 when it has none.</summary>
        internal static Size SizeFromId(string id)
        {
            var m = SizeInName.Match(id ?? string.Empty);
            return m.Success ? new Size(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)) : new Size(16, 16);
        }
    }
}

namespace DevExpress.Utils.Localization
{
    /// <summary>Base of the localizers: maps a string id to the text shown to the user.</summary>
    public abstract class XtraLocalizer<T> where T : struct
    {
        public virtual string GetLocalizedString(T id) => id.ToString();
    }
}

namespace DevExpress.Images
{
    /// <summary>Image gallery lookup. No gallery exists here: every id gives a blank image of the size its name says.</summary>
    public class ImageResourceCache
    {
        private ImageResourceCache() { }

        public static ImageResourceCache Default { get; } = new ImageResourceCache();

        public System.Drawing.Image GetImage(string id) =>
            Utils.BlankImage.Create(Utils.BlankImage.SizeFromId(id));
    }
}

namespace DevExpress.LookAndFeel
{
    /// <summary>Look-and-feel settings; the stand-in has one default look and nothing to set.</summary>
    public class UserLookAndFeel
    {
        private UserLookAndFeel() { }

        public static UserLookAndFeel Default { get; } = new UserLookAndFeel();
    }
}
