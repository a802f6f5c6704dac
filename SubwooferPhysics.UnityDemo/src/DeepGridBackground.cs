/*
 * Draws an animated shader backdrop behind a UI Toolkit root and lets the user pause it.
 * Initialize loads the shader and inserts a full-size Image as the root's first child. It also
 * adds a toggle button, restores the paused flag from PlayerPrefs and renders one frame. Update
 * then renders about thirty times a second into a RenderTexture sized by Resize. The phase
 * advances only while the backdrop is unpaused and the application has focus, and a paused
 * backdrop is redrawn only when its texture is recreated. OnDestroy removes both elements and
 * frees the texture and material.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>
    /// Decorative Deep Grid backdrop for the main interface only.
    /// It has no simulation state, project data or calculation dependency.
    /// </summary>
    public sealed class DeepGridBackground : MonoBehaviour
    {
        /// <summary>
        /// Key under which the paused flag is kept across sessions, stored as 1 for paused and 0
        /// for running.
        /// </summary>
        const string PreferenceKey = "ZennoRo.DeepGrid.Paused";

        Image _image;
        Material _material;
        RenderTexture _texture;
        Button _toggle;
        /// <summary>
        /// Animation time in seconds passed to the shader; it grows only by clamped frame deltas,
        /// so pausing freezes the picture where it stopped.
        /// </summary>
        float _phase;
        /// <summary>
        /// Unscaled time before which Update skips rendering.
        /// </summary>
        float _nextFrame;
        float _lastFrameTime;

        public bool IsPaused { get; private set; }
        public RenderTexture FrameTexture => _texture;

        public void Initialize(VisualElement root)
        {
            Shader shader = Resources.Load<Shader>("DeepGridBackground");
            // Without a usable shader the component disables itself, so Update never runs, no
            // elements are added and FrameTexture stays null.
            if (shader == null || !shader.isSupported)
            {
                enabled = false;
                return;
            }

            // HideAndDontSave keeps the runtime material out of the hierarchy and out of saved
            // scenes; OnDestroy destroys it explicitly.
            _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            _image = new Image
            {
                name = "deep-grid-background",
                pickingMode = PickingMode.Ignore,
                scaleMode = ScaleMode.StretchToFill
            };
            _image.style.position = Position.Absolute;
            _image.style.left = _image.style.top = _image.style.right = _image.style.bottom = 0f;
            // Index 0 places the backdrop behind every other child, and PickingMode.Ignore lets
            // clicks pass through to them.
            root.Insert(0, _image);
            root.AddToClassList("deep-grid-enabled");

            _toggle = new Button(() => SetPaused(!IsPaused))
            {
                name = "deep-grid-toggle",
                tooltip = "Pause or resume the decorative background. Your design and simulation are unchanged."
            };
            _toggle.AddToClassList("quiet-button");
            _toggle.style.position = Position.Absolute;
            _toggle.style.right = 16f;
            _toggle.style.bottom = 3f;
            root.Add(_toggle);

            // Any stored value other than 1 counts as running.
            IsPaused = PlayerPrefs.GetInt(PreferenceKey, 0) == 1;
            UpdateButton();
            // Resize must run before RenderAt, which does nothing until a texture exists.
            Resize();
            RenderAt(0f);
            // Seeding the last frame time keeps the first Update delta small.
            _lastFrameTime = Time.unscaledTime;
        }

        public void SetPaused(bool paused)
        {
            IsPaused = paused;
            // The in-memory flag is set before saving, so a failed save still pauses for this
            // session.
            try
            {
                PlayerPrefs.SetInt(PreferenceKey, paused ? 1 : 0);
                PlayerPrefs.Save();
            }
            catch (PlayerPrefsException)
            {
                // The state remains effective for this session.
            }

            UpdateButton();
        }

        void UpdateButton()
        {
            if (_toggle != null)
                _toggle.text = IsPaused ? "Resume background" : "Pause background";
        }

        bool Resize()
        {
            // Before layout the content rect can be empty, so the screen size is used until the
            // element has real dimensions.
            Rect rect = _image.contentRect;
            float logicalWidth = rect.width > 1 ? rect.width : Screen.width;
            float logicalHeight = rect.height > 1 ? rect.height : Screen.height;

            // Caps cost and memory while preserving a usable grid at 4K and ultrawide.
            const float maximumWidth = 1280f;
            const float maximumHeight = 800f;
            // One factor scales both axes, so the aspect ratio is kept; for example, 3840×2160
            // gives min(1, 0.333, 0.370) = 0.333 and a 1280×720 texture.
            float aspectScale = Mathf.Min(1f, maximumWidth / Mathf.Max(1f, logicalWidth),
                                          maximumHeight / Mathf.Max(1f, logicalHeight));

            int width = Mathf.Max(1, Mathf.RoundToInt(logicalWidth * aspectScale));
            int height = Mathf.Max(1, Mathf.RoundToInt(logicalHeight * aspectScale));
            // Returns false when the size is unchanged, so the texture is recreated only on a real
            // size change.
            if (_texture != null && _texture.width == width && _texture.height == height)
                return false;

            if (_texture != null)
            {
                _texture.Release();
                Destroy(_texture);
            }

            _texture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "ZennoRo decorative deep grid",
                filterMode = FilterMode.Bilinear
            };
            _texture.Create();
            _image.image = _texture;
            return true;
        }

        void Update()
        {
            // Skips work before Initialize has succeeded or while the image is not attached to a
            // panel.
            if (_material == null || _image == null || _image.panel == null)
                return;

            // Render at ~30 FPS for a calm, lower-CPU backdrop.
            if (Time.unscaledTime < _nextFrame)
                return;
            _nextFrame = Time.unscaledTime + (1f / 30f);

            // Clamping to 0.1 s keeps the animation from jumping after a stall or a long unfocused
            // spell.
            float delta = Mathf.Min(Time.unscaledTime - _lastFrameTime, 0.1f);
            _lastFrameTime = Time.unscaledTime;
            bool resized = Resize();
            // While paused or unfocused, a resize still needs one redraw at the frozen phase,
            // because the new texture does not hold the old picture.
            if (!IsPaused && Application.isFocused)
            {
                _phase += delta;
                RenderAt(_phase);
            }
            else if (resized)
            {
                RenderAt(_phase);
            }
        }

        public void RenderAt(float seconds)
        {
            if (_texture == null || _material == null)
                return;

            _material.SetFloat("_Phase", seconds);
            _material.SetVector("_Resolution", new Vector4(_texture.width, _texture.height, 0f, 0f));

            // Blit changes the active render target, so the previous target is restored to avoid
            // disturbing other rendering.
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(null, _texture, _material);
            RenderTexture.active = previous;
            // Makes the UI repaint with the new texture contents.
            _image.MarkDirtyRepaint();
        }

        void OnDestroy()
        {
            _image?.RemoveFromHierarchy();
            _toggle?.RemoveFromHierarchy();
            if (_texture != null)
            {
                _texture.Release();
                Destroy(_texture);
            }
            if (_material != null)
                Destroy(_material);
        }
    }
}
