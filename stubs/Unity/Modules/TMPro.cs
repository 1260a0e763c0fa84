// Stand-in for TextMesh Pro (TMPro): text components really hold their text (the host prints screens from it);
// fonts and sprite assets keep what is set; nothing is measured or meshed.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
        Superscript = 128,
        Subscript = 256,
        Highlight = 512
    }

    // Horizontal bits (1 left, 2 center, 4 right) combined with vertical bits (256 top ... 8192 capline).
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
        CaplineLeft = 8193,
        Capline = 8194,
        CaplineRight = 8196
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Masking = 2,
        Truncate = 3,
        ScrollRect = 4,
        Page = 5,
        Linked = 6
    }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public FaceInfo faceInfo { get; set; }

        // The stand-in font carries no character table, so it has no glyph for any character.
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => false;
    }

    public class TMP_Settings : ScriptableObject
    {
        // No TMP settings asset is loaded unless the host sets a default font.
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_Sprite
    {
    }

    public class TMP_SpriteGlyph
    {
        public TMP_SpriteGlyph()
        {
        }

        public TMP_SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex)
        {
            this.index = index;
            this.metrics = metrics;
            this.glyphRect = glyphRect;
            this.scale = scale;
            this.atlasIndex = atlasIndex;
        }

        public uint index { get; set; }
        public GlyphMetrics metrics { get; set; }
        public GlyphRect glyphRect { get; set; }
        public float scale { get; set; } = 1f;
        public int atlasIndex { get; set; }
    }

    public class TMP_SpriteCharacter
    {
        public TMP_SpriteCharacter()
        {
        }

        public TMP_SpriteCharacter(uint unicode, TMP_SpriteGlyph glyph)
        {
            this.unicode = unicode;
            this.glyph = glyph;
            glyphIndex = glyph != null ? glyph.index : 0;
        }

        public uint unicode { get; set; }
        public TMP_SpriteGlyph glyph { get; set; }
        public uint glyphIndex { get; set; }
        public string name { get; set; }
        public float scale { get; set; } = 1f;
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public string version { get; set; }
        public Texture spriteSheet;
        public List<TMP_Sprite> spriteInfoList;
        public List<TMP_SpriteAsset> fallbackSpriteAssets;
        public List<TMP_SpriteCharacter> spriteCharacterTable { get; set; } = new List<TMP_SpriteCharacter>();
        public List<TMP_SpriteGlyph> spriteGlyphTable { get; set; } = new List<TMP_SpriteGlyph>();

        // TMP builds its unicode/name lookups here for the renderer; nothing renders, so there is nothing to build.
        public void UpdateLookupTables()
        {
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = string.Empty;

        public virtual string text
        {
            get => _text;
            set => _text = value ?? string.Empty;
        }

        public TMP_FontAsset font { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public Vector4 margin { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }

        public void SetCharArray(char[] sourceText, int start, int length)
        {
            text = sourceText == null ? string.Empty : new string(sourceText, start, length);
        }

        // Text is never laid out here, so it takes no room.
        public Vector2 GetPreferredValues(string text, float width, float height) => Vector2.zero;

        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_SubMeshUI : MaskableGraphic
    {
    }

    public class TMP_InputField : Selectable
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string _text = string.Empty;
        private int _caretPosition;

        public TMP_Text textComponent { get; set; }
        public RectTransform textViewport { get; set; }
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public float caretBlinkRate { get; set; } = 0.85f;
        public int caretWidth { get; set; } = 1;
        public bool isFocused { get; private set; }
        public bool wasCanceled { get; private set; }

        // Setting the text shows it in the text component and tells onValueChanged listeners, as the real field does.
        public string text
        {
            get => _text;
            set
            {
                string next = value ?? string.Empty;
                if (next == _text) return;
                _text = next;
                if (textComponent != null) textComponent.text = next;
                _caretPosition = Math.Min(_caretPosition, _text.Length);
                onValueChanged.Invoke(_text);
            }
        }

        public int caretPosition
        {
            get => _caretPosition;
            set => _caretPosition = Math.Max(0, Math.Min(value, _text.Length));
        }

        /// <summary>
        /// Focus is taken at once here, while the TMP field only marks itself to activate on its
        /// next update, so there isFocused turns true a frame later.
        /// </summary>
        public void ActivateInputField()
        {
            isFocused = true;
            wasCanceled = false;
        }

        /// <summary>
        /// The stub only drops focus: clearSelection is ignored and onEndEdit listeners are not
        /// called, whereas the TMP field sends its end-edit event when it is deactivated.
        /// </summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            isFocused = false;
        }

        public override void Select()
        {
            base.Select();
            ActivateInputField();
        }
    }
}
