using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui
{
    /// <summary>
    /// A 3-D viewport panel: the model rendered by an <see cref="IModelScene"/>, with the title at the
    /// top-left, a one-line hint at the bottom-left and +/-/Reset buttons at the bottom-right. Left-drag
    /// rotates, right-drag pans, the wheel zooms; the view state lives in <see cref="ViewerOrbit"/>, and
    /// every step is verbosely logged.
    /// </summary>
    internal static class ModelViewportView
    {
        /// <summary>
        /// Builds the viewport: a shell plus a <see cref="Viewport"/>. <paramref name="makeScene"/> is
        /// asked for an <see cref="IModelScene"/> only now. Pass null - or let the factory return null - to
        /// get the viewer without its 3-D scene: the title and the <paramref name="unavailable"/> text are
        /// shown instead.
        /// </summary>
        internal static VisualElement Build(string title, string modelId, Func<IModelScene> makeScene,
            ViewerSettings settings, string hint, string reset, string unavailable)
        {
            // Settings are clamped in place before the frame height is read from them, so an
            // out-of-range height never reaches the style.
            settings = settings ?? new ViewerSettings();
            settings.Clamp(UiLog.Verbose);

            VisualElement frame = new VisualElement { name = "fensaro-viewport" };
            // The frame keeps its full height when its parent is short of room; the viewport is
            // never squeezed.
            frame.style.flexShrink = 0f;
            frame.style.height = settings.FrameHeight;
            frame.style.marginTop = 10f;
            frame.style.backgroundColor = UiKit.Track;
            UiKit.Borders(frame, 1f, UiKit.Border);
            UiKit.Radius(frame, 4f);
            // Clipping keeps the absolutely placed picture and overlays inside the rounded box.
            frame.style.overflow = Overflow.Hidden;

            IModelScene scene = null;
            try
            {
                // The factory runs inside the try, so a throwing factory degrades to the
                // title-only view instead of aborting the whole build.
                scene = makeScene != null ? makeScene() : null;
            }
            catch (Exception e)
            {
                UiLog.Error("ModelViewportView: making the 3D scene failed: " + e.GetType().Name + ": "
                          + e.Message);
            }

            // Both a null factory and a factory that returned null or threw land here.
            if (scene == null)
            {
                // No scene: the viewer degrades to its title and the unavailable text.
                frame.style.justifyContent = Justify.Center;
                frame.style.alignItems = Align.Center;
                frame.Add(UiKit.Label(title ?? "", 24f, UiKit.TextDim, true));
                frame.Add(UiKit.Label(unavailable ?? "", 22f, UiKit.TextDim));
                UiLog.Verbose("ModelViewportView: no 3D scene, showing the title '" + title + "' only");
                return frame;
            }

            // The Viewport is not kept in a field; the callbacks it registers on the frame and
            // image hold it alive for as long as those elements exist.
            new Viewport(title, modelId, scene, settings, frame, hint, reset);
            return frame;
        }

        /// <summary>
        /// One viewport's worth of state: the scene, the orbit, the Image that displays the scene
        /// texture, and the drag/wheel/buttons that drive them.
        ///
        /// Resolution follows the frame, scaled by the panel's screen-pixels per UI point.
        /// </summary>
        private sealed class Viewport
        {
            private readonly IModelScene _scene;
            private readonly ViewerOrbit _orbit;
            private readonly Image _image;
            private readonly VisualElement _frame;
            private readonly string _modelId;
            private bool _dragging;
            private bool _panning;
            private Vector2 _last;
            /// <summary>
            /// -1 means no drag in flight; a real button is 0 or 1 and a pointer id is never
            /// negative here.
            /// </summary>
            private int _dragButton = -1;
            private int _pointer = -1;

            internal Viewport(string title, string modelId, IModelScene scene, ViewerSettings settings,
                VisualElement frame, string hint, string reset)
            {
                _scene = scene;
                _frame = frame;
                _modelId = modelId;
                _orbit = new ViewerOrbit(settings, UiLog.Verbose);

                // The picture fills the frame, which clips to its box.
                _image = new Image { name = "fensaro-viewport-image", scaleMode = ScaleMode.StretchToFill };
                _image.style.position = Position.Absolute;
                _image.style.left = 0f;
                _image.style.top = 0f;
                _image.style.right = 0f;
                _image.style.bottom = 0f;
                frame.Add(_image);

                // Overlays sit above the picture and do not take pointer events, so dragging straight
                // across the title still rotates the model.
                Label titleLabel = UiKit.Label(title ?? "", 24f, UiKit.Gold, true);
                titleLabel.style.position = Position.Absolute;
                titleLabel.style.left = 10f;
                titleLabel.style.top = 6f;
                titleLabel.pickingMode = PickingMode.Ignore;
                frame.Add(titleLabel);

                Label hintLabel = UiKit.Label(hint ?? "", 18f, UiKit.TextDim);
                hintLabel.style.position = Position.Absolute;
                hintLabel.style.left = 10f;
                hintLabel.style.bottom = 8f;
                hintLabel.pickingMode = PickingMode.Ignore;
                frame.Add(hintLabel);

                VisualElement buttons = new VisualElement { name = "fensaro-viewport-buttons" };
                buttons.style.position = Position.Absolute;
                buttons.style.right = 6f;
                buttons.style.bottom = 4f;
                buttons.style.flexDirection = FlexDirection.Row;
                buttons.Add(UiControls.Button("+", delegate { Changed(_orbit.StepZoom(1f), "zoom in button"); }));
                buttons.Add(UiControls.Button("-", delegate { Changed(_orbit.StepZoom(-1f), "zoom out button"); }));
                buttons.Add(UiControls.Button(reset ?? "Reset", delegate { Changed(_orbit.Reset(), "reset button"); }));
                frame.Add(buttons);

                // All the pointer input goes through the picture, because that is what the pointer hits.
                _image.RegisterCallback<PointerDownEvent>(OnDown);
                _image.RegisterCallback<PointerMoveEvent>(OnMove);
                _image.RegisterCallback<PointerUpEvent>(OnUp);
                _image.RegisterCallback<PointerCaptureOutEvent>(delegate { EndDrag("capture lost"); });
                frame.RegisterCallback<WheelEvent>(OnWheel);

                // Resolution follows the frame, scaled by the panel's points-to-pixels factor; this
                // happens on every layout pass.
                frame.RegisterCallback<GeometryChangedEvent>(delegate { OnResized(frame); });

                frame.RegisterCallback<DetachFromPanelEvent>(delegate { Teardown(); });

                // The model is shown before the orbit is reset, and nothing is drawn yet: there is
                // no texture until the first geometry pass sizes the frame and Resize supplies
                // one.
                bool shown = _scene.Show(modelId);
                _orbit.Reset();
                UiLog.Verbose("ModelViewportView: 3D viewport built for '" + modelId + "', model "
                             + (shown ? "shown" : "NOT shown (see the ModelViewerRig lines above)")
                             + " (" + settings + ")");
            }

            private void OnDown(PointerDownEvent e)
            {
                // Only the left (rotate) and right (pan) buttons start a drag.
                if (e.button != 0 && e.button != 1)
                {
                    return;
                }

                // A second button coming down while one drag is already in flight is ignored, so a right-
                // click during a left-drag (or the reverse) cannot restart the drag and strand the old
                // capture: the first drag keeps owning the pointer, and the other button does nothing.
                if (_dragging)
                {
                    UiLog.Verbose("ModelViewportView: button " + e.button + " pressed during a "
                                 + (_panning ? "pan" : "rotate") + " drag (button " + _dragButton
                                 + ") - ignored");
                    return;
                }

                _dragging = true;
                _panning = e.button == 1;
                _dragButton = e.button;
                _pointer = e.pointerId;
                _last = new Vector2(e.position.x, e.position.y);
                // Capturing the pointer keeps move and up events arriving at the picture even when
                // the cursor leaves the frame mid-drag.
                _image.CapturePointer(e.pointerId);
                e.StopPropagation();
                UiLog.Verbose("ModelViewportView: " + (_panning ? "pan" : "rotate") + " drag started at " + P(_last)
                             + " (button " + e.button + ", pointer " + e.pointerId + ", frame "
                             + FrameHeightPx().ToString("0", CultureInfo.InvariantCulture) + " UI px high)");
            }

            private void OnMove(PointerMoveEvent e)
            {
                // Moves from any other pointer, such as a second touch, are ignored while a drag
                // belongs to one pointer id.
                if (!_dragging || e.pointerId != _pointer)
                {
                    return;
                }

                Vector2 now = new Vector2(e.position.x, e.position.y);
                // Deltas are taken against the previous move, not the drag start, so each event
                // applies only the motion since the last one.
                Vector2 delta = now - _last;
                _last = now;
                // A zero delta would cost a render for no visible change.
                if (delta.sqrMagnitude <= 0f)
                {
                    return;
                }

                // A pan drag is measured against the frame height.
                bool changed = _panning ? _orbit.Pan(delta.x, delta.y, FrameHeightPx()) : _orbit.Drag(delta.x, delta.y);
                if (changed)
                {
                    // Passing null draws without logging, since a drag fires many moves per
                    // second.
                    Draw(null);
                }
                e.StopPropagation();
            }

            private void OnUp(PointerUpEvent e)
            {
                // Only the button that started the drag ends it.
                if (e.button != _dragButton || e.pointerId != _pointer)
                {
                    return;
                }

                if (_image.HasPointerCapture(e.pointerId))
                {
                    // Releasing the capture raises PointerCaptureOutEvent, whose handler calls
                    // EndDrag first; the EndDrag below then returns early, so the drag is still
                    // ended only once.
                    _image.ReleasePointer(e.pointerId);
                }
                EndDrag("button " + e.button + " released");
                e.StopPropagation();
            }

            /// <summary>
            /// The one place a drag stops, whoever noticed first: the button coming up or the pointer's
            /// capture being taken away.
            /// </summary>
            private void EndDrag(string why)
            {
                // Guards the double call from capture release plus button release, and a capture
                // loss when no drag is running.
                if (!_dragging)
                {
                    return;
                }
                _dragging = false;
                _pointer = -1;
                // _panning is logged before it is cleared, so the line names the kind of drag that
                // ended.
                UiLog.Verbose("ModelViewportView: " + (_panning ? "pan" : "rotate") + " drag ended (" + why
                             + "), view " + _orbit);
                _panning = false;
                _dragButton = -1;
            }

            private float FrameHeightPx()
            {
                return _frame.contentRect.height;
            }

            private void OnWheel(WheelEvent e)
            {
                // The wheel is handled on the whole frame, not just the picture, so scrolling over
                // the buttons or the title still zooms.
                bool changed = _orbit.Wheel(e.delta.y);
                Changed(changed, "wheel " + e.delta.y.ToString("0.##", CultureInfo.InvariantCulture));
                e.StopPropagation();
            }

            private void OnResized(VisualElement frame)
            {
                Rect rect = frame.contentRect;
                // The picture is sized in screen pixels on both axes.
                float scale = PixelsPerPoint();
                // Example: a 400x300 point frame at scale 1.5 gives a 600x450 pixel texture.
                int width = Mathf.RoundToInt(rect.width * scale);
                int height = Mathf.RoundToInt(rect.height * scale);
                // Below 16 pixels on either axis the texture is left as it was and nothing is
                // drawn.
                if (width < 16 || height < 16)
                {
                    // A hidden tab lays out at zero size; making a texture then would be wasteful.
                    UiLog.Verbose("ModelViewportView: frame " + rect.width + "x" + rect.height
                                 + " UI px is too small (hidden tab?), no texture");
                    return;
                }

                UiLog.Verbose("ModelViewportView: frame "
                             + rect.width.ToString("0", CultureInfo.InvariantCulture) + "x"
                             + rect.height.ToString("0", CultureInfo.InvariantCulture) + " UI px x "
                             + scale.ToString("0.###", CultureInfo.InvariantCulture) + " = " + width + "x"
                             + height + " screen px");
                // The image is only repointed when Resize reports a new texture; otherwise it
                // keeps showing the existing one.
                if (_scene.Resize(width, height))
                {
                    _image.image = _scene.Texture;
                }
                Draw("resized");
            }

            /// <summary>
            /// The panel's screen-pixels per UI point: 1 unless the panel scales with the screen size.
            /// </summary>
            private static float PixelsPerPoint()
            {
                PanelSettings panel = UiKit.Settings;
                // A zero or negative reference height would divide by zero or flip the sign, so it
                // falls back to 1 as well.
                if (panel == null || panel.scaleMode != PanelScaleMode.ScaleWithScreenSize ||
                    panel.referenceResolution.y <= 0)
                {
                    return 1f;
                }
                // A panel rendering into a texture is scaled against that texture's height, not
                // the screen's.
                float screenHeight = panel.targetTexture != null
                    ? panel.targetTexture.height
                    : Screen.height;
                // Example: a 2160 pixel screen over a 1080 reference height gives 2; the result is
                // held between 0.25 and 8.
                return Mathf.Clamp(screenHeight / panel.referenceResolution.y, 0.25f, 8f);
            }

            private void Changed(bool changed, string why)
            {
                if (changed)
                {
                    Draw(why);
                    return;
                }
                // A step at a clamp, or a Reset pressed while already at rest, changes nothing; say so
                // rather than staying silent, because silence looks like a dead button.
                UiLog.Verbose("ModelViewportView: " + why + " - view unchanged (" + _orbit + ")");
            }

            private void Draw(string why)
            {
                bool rendered = _scene.Render(_orbit.Yaw, _orbit.Pitch, _orbit.Zoom, _orbit.PanX, _orbit.PanY, _orbit.PanZ);
                // Render writes into the texture behind the Image's back, so the element is told
                // to repaint.
                _image.MarkDirtyRepaint();
                if (why != null)
                {
                    UiLog.Verbose("ModelViewportView: drawn after " + why + " (" + _orbit + ")"
                                 + (rendered ? "" : " - scene did not render"));
                }
            }

            private void Teardown()
            {
                // Detach the texture before disposing the scene.
                _image.image = null;
                _scene.Dispose();
                UiLog.Verbose("ModelViewportView: viewport closed, 3D scene of '" + _modelId + "' disposed");
            }

            private static string P(Vector2 v)
            {
                return "(" + v.x.ToString("0", CultureInfo.InvariantCulture) + ", "
                    + v.y.ToString("0", CultureInfo.InvariantCulture) + ")";
            }
        }
    }
}
