// Stand-in for TextMesh Pro's text (TMPro): TMP_FontAsset, TMP_Text and TextMeshProUGUI as plain
// holders of their settings (text, font, size, style, alignment, colour, wrapping, overflow), and
// the enums they use. Nothing is measured or drawn. A text left without a font gets the default
// font asset on Awake, as TMP does from its settings.
using System;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Italic = 2
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514
    }

    public enum TextOverflowModes
    {
        Overflow = 0
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
        private static TMP_FontAsset _default;

        /// <summary>TMP's default font (from its settings), given to texts created without one.</summary>
        internal static TMP_FontAsset Default => _default ??= new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = string.Empty;

        public virtual string text
        {
            get { return _text; }
            set { _text = value; }
        }

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;

        protected override void Awake()
        {
            base.Awake();
            if (font == null) font = TMP_FontAsset.Default;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
