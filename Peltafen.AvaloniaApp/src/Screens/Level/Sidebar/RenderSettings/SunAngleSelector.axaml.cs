/*
 * A circular dial for picking a sun direction in degrees. The user drags a sun icon around it, and
 * Avalonia properties hold the angle, the north angle, an offset and the tick-snapping settings.
 * Changes to those properties recompute two read-only rotation values, CompassTransform and
 * SunTransform. A drag has three stages: a press on the icon records the pointer and its angle
 * offset; each move turns the pointer position into an angle, snaps it and writes it back; a
 * release or a capture loss ends the drag.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.RenderSettings
{
    public partial class SunAngleSelector : UserControl
    {
        /// <summary>
        /// A null angle means none has been chosen, and both UpdateSunTransform and the press
        /// handler then use DefaultSunDirectionAngle.
        /// </summary>
        public static readonly StyledProperty<double?> SunDirectionAngleProperty =
                AvaloniaProperty.Register<SunAngleSelector, double?>(nameof(SunDirectionAngle), null,
                    false,
                    Avalonia.Data.BindingMode.TwoWay);

        public static readonly StyledProperty<double> SunAngleOffsetProperty =
                AvaloniaProperty.Register<SunAngleSelector, double>(nameof(SunAngleOffset), 0d);

        public static readonly StyledProperty<double> NorthAngleProperty =
                AvaloniaProperty.Register<SunAngleSelector, double>(nameof(NorthAngle), 90d,
                    false,
                    Avalonia.Data.BindingMode.TwoWay);

        public static readonly StyledProperty<double> DefaultSunDirectionAngleProperty =
                AvaloniaProperty.Register<SunAngleSelector, double>(nameof(DefaultSunDirectionAngle), 0d);

        public static readonly StyledProperty<bool> IsSnapToTickEnabledProperty =
                AvaloniaProperty.Register<SunAngleSelector, bool>(nameof(IsSnapToTickEnabled), true);

        public static readonly StyledProperty<double> MinimumProperty =
                AvaloniaProperty.Register<SunAngleSelector, double>(nameof(Minimum), 0d);

        public static readonly StyledProperty<double> MaximumProperty =
                AvaloniaProperty.Register<SunAngleSelector, double>(nameof(Maximum), 360d);

        public static readonly StyledProperty<double> TickFrequencyProperty =
                AvaloniaProperty.Register<SunAngleSelector, double>(nameof(TickFrequency), 1d);

        /// <summary>
        /// Both of these are computed values that only the Update methods set, through SetAndRaise.
        /// </summary>
        public static readonly DirectProperty<SunAngleSelector, double> CompassTransformProperty =
                AvaloniaProperty.RegisterDirect<SunAngleSelector, double>(nameof(CompassTransform), o => o.CompassTransform);

        public static readonly DirectProperty<SunAngleSelector, double> SunTransformProperty =
                AvaloniaProperty.RegisterDirect<SunAngleSelector, double>(nameof(SunTransform), o => o.SunTransform);

        private double _compassTransform;
        private double _sunTransform;
        /// <summary>
        /// This is non-null only while a drag is active, and events from any other pointer are
        /// ignored.
        /// </summary>
        private IPointer? _dragPointer;
        /// <summary>
        /// This holds the signed gap between the sun angle and the pointer angle at press time, so
        /// the sun keeps its place relative to the pointer instead of jumping to it.
        /// </summary>
        private double _dragAngleOffset;

        public SunAngleSelector()
        {
            InitializeComponent();
            // This computes both rotations once, so they match the default property values before
            // any change arrives.
            UpdateCompassTransform();
            UpdateSunTransform();
        }

        public double? SunDirectionAngle
        {
            get => GetValue(SunDirectionAngleProperty);
            set => SetValue(SunDirectionAngleProperty, value);
        }

        public double SunAngleOffset
        {
            get => GetValue(SunAngleOffsetProperty);
            set => SetValue(SunAngleOffsetProperty, value);
        }

        public double NorthAngle
        {
            get => GetValue(NorthAngleProperty);
            set => SetValue(NorthAngleProperty, value);
        }

        public double DefaultSunDirectionAngle
        {
            get => GetValue(DefaultSunDirectionAngleProperty);
            set => SetValue(DefaultSunDirectionAngleProperty, value);
        }

        public bool IsSnapToTickEnabled
        {
            get => GetValue(IsSnapToTickEnabledProperty);
            set => SetValue(IsSnapToTickEnabledProperty, value);
        }

        public double Minimum
        {
            get => GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double TickFrequency
        {
            get => GetValue(TickFrequencyProperty);
            set => SetValue(TickFrequencyProperty, value);
        }

        public double CompassTransform
        {
            get => _compassTransform;
            set => SetAndRaise(CompassTransformProperty, ref _compassTransform, value);
        }

        public double SunTransform
        {
            get => _sunTransform;
            set => SetAndRaise(SunTransformProperty, ref _sunTransform, value);
        }

        /// <summary>
        /// The result is in [0, 360). C# % keeps the sign of the dividend, so -30 stays -30 and
        /// then becomes 330.
        /// </summary>
        private static double NormalizeAngle(double angle)
        {
            angle %= 360;

            if (angle < 0) angle += 360;

            return angle;
        }

        /// <summary>
        /// The result is in (-180, 180]. For example, 270 becomes -90, while 180 stays 180.
        /// </summary>
        private static double NormalizeSignedAngle(double angle)
        {
            angle = NormalizeAngle(angle);
            return angle > 180 ? angle - 360 : angle;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == DefaultSunDirectionAngleProperty
                || change.Property == SunDirectionAngleProperty
                || change.Property == SunAngleOffsetProperty)
            {
                UpdateSunTransform();
            }

            if (change.Property == NorthAngleProperty)
            {
                UpdateCompassTransform();
                UpdateSunTransform();
            }
        }

        private void UpdateSunTransform()
        {
            var sunAngle = SunDirectionAngle ?? DefaultSunDirectionAngle;
            // For example, an angle of 30 with an offset of 90 gives -120. With SunDirectionAngle
            // null and a default of 0, it gives -90.
            SunTransform = -(sunAngle + SunAngleOffset);
        }

        private void UpdateCompassTransform()
        {
            CompassTransform = -NorthAngle;
        }

        private void EndDrag(IPointer pointer)
        {
            // _dragPointer is cleared before capture is released, so a capture-lost event raised
            // by the release finds no active drag.
            _dragPointer = null;
            pointer.Capture(null);
        }

        /// <summary>
        /// This is the angle of the point around the dial centre, measured counterclockwise from
        /// the positive x axis. Screen y grows downward, so Atan2 is negated: a point straight
        /// above the centre gives 90. The exact centre has no direction and returns null.
        /// </summary>
        private double? GetDirectionAngle(Point position)
        {
            var dx = position.X - SunDirectionDial.Bounds.Width / 2;
            var dy = position.Y - SunDirectionDial.Bounds.Height / 2;

            if (Math.Abs(dx) < double.Epsilon && Math.Abs(dy) < double.Epsilon)
                return null;

            return NormalizeAngle(-Math.Atan2(dy, dx) * 180 / Math.PI);
        }

        private double SnapToSliderTick(double angle)
        {
            // When snapping is off, or the step is zero or negative, the angle passes through
            // unchanged and no division by zero happens.
            if (!IsSnapToTickEnabled || TickFrequency <= 0) return angle;

            // Ticks are counted from Minimum. With Minimum 0 and a step of 15, 352 rounds to tick
            // 23, which is 345, and 358 rounds to 24, which is 360. Clamping keeps the result
            // within [Minimum, Maximum], so Maximum itself can be written.
            var snappedAngle = Minimum + Math.Round((angle - Minimum) / TickFrequency) * TickFrequency;
            return Math.Clamp(snappedAngle, Minimum, Maximum);
        }

        private void SunDirectionDial_OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            // When capture is taken elsewhere, the drag ends here without a call to Capture(null).
            if (e.Pointer == _dragPointer) _dragPointer = null;
        }

        private void SunDirectionDial_OnPointerMoved(object? sender, PointerEventArgs e)
        {
            if (e.Pointer != _dragPointer) return;

            var directionAngle = GetDirectionAngle(e.GetPosition(SunDirectionDial));
            if (!directionAngle.HasValue) return;

            var targetAngle = NormalizeAngle(directionAngle.Value + _dragAngleOffset);
            // SetCurrentValue changes the value without replacing a binding, so a TwoWay binding
            // still receives the new angle.
            SetCurrentValue(SunDirectionAngleProperty, SnapToSliderTick(targetAngle));
            e.Handled = true;
        }

        private void SunDirectionDial_OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (e.Pointer != _dragPointer) return;

            EndDrag(e.Pointer);
            e.Handled = true;
        }

        private void SunIcon_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var point = e.GetCurrentPoint(SunDirectionDial);
            // Only a left-button press starts a drag.
            if (!point.Properties.IsLeftButtonPressed)
                return;

            var directionAngle = GetDirectionAngle(e.GetPosition(SunDirectionDial));
            if (directionAngle is null) return;

            _dragPointer = e.Pointer;
            // For example, with the sun at 10 and the pointer at 350, 10 - 350 = -340 normalizes
            // to 20. Moving the pointer to 355 then gives 375, which becomes 15.
            _dragAngleOffset = NormalizeSignedAngle((SunDirectionAngle ?? DefaultSunDirectionAngle) - directionAngle.Value);
            // Capturing on the dial routes later moves and the release to the dial handlers, even
            // when the pointer leaves the icon.
            e.Pointer.Capture(SunDirectionDial);
            e.Handled = true;
        }
    }
}
