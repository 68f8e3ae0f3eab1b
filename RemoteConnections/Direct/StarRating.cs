using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RemoteConnections.Direct {
    /// <summary>
    /// A five-star rating built from icon glyphs. The whole set is one keyboard stop
    /// with its own focus ring, and reports itself to UI Automation as a range value.
    /// </summary>
    internal sealed class StarRating : System.Windows.Controls.Border {
        public const int Max = 5;

        /// <summary>The rating, 0–<see cref="Max"/>; <c>0</c> means not rated.</summary>
        public int Value {
            get => (int)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(int), typeof(StarRating),
                new FrameworkPropertyMetadata(0, (d, e) =>
                    ((StarRating)d).Changed((int)e.OldValue, (int)e.NewValue)),
                v => v is int i && i >= 0 && i <= Max);

        /// <summary>Raised whenever <see cref="Value"/> changes.</summary>
        public event EventHandler ValueChanged;

        private const string Filled = "\uE735", Outline = "\uE734";
        private int hover;
        private readonly TextBlock[] stars = new TextBlock[Max];

        public StarRating() {
            Focusable = true;    // the rating is one stop, drawn as a unit below
            FocusVisualStyle = null;    // the border below is the focus ring
            Background = Brushes.Transparent;    // hittable beyond the glyphs
            BorderThickness = new Thickness(2);
            BorderBrush = Brushes.Transparent;
            CornerRadius = new CornerRadius(4);
            Padding = new Thickness(2);
            HorizontalAlignment = HorizontalAlignment.Left;
            Cursor = Cursors.Hand;
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            for (int s = 0; s < Max; s++) {
                // Copied per loop iteration so each handler captures its own star count, 1 to Max.
                int stars = s + 1;
                var glyph = new TextBlock { FontSize = 26, Padding = new Thickness(3, 2, 3, 2),
                    Background = Brushes.Transparent };
                glyph.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
                glyph.MouseEnter += (_, _) => Hover(stars);
                glyph.MouseLeftButtonUp += (_, e) => {
                    Value = stars;
                    Focus();
                    // Handled so the click does not also reach the border's own handlers.
                    e.Handled = true;
                };
                this.stars[s] = glyph;
                panel.Children.Add(glyph);
            }
            MouseLeave += (_, _) => Hover(0);
            // Clicks between or around the glyphs still take focus, since the transparent
            // background is hittable.
            MouseLeftButtonDown += (_, _) => Focus();
            GotKeyboardFocus += (_, _) => ShowFocus(true);
            LostKeyboardFocus += (_, _) => ShowFocus(false);
            Child = panel;
            Paint();
        }

        /// <summary>Keys set the rating: up/right one more star, down/left one fewer,
        /// Home and End the ends, and the digits 1–5 a rating directly.</summary>
        protected override void OnKeyDown(KeyEventArgs e) {
            int? target = e.Key switch {
                Key.Up or Key.Right => Math.Min(Max, Math.Max(1, Value + 1)),
                Key.Down or Key.Left => Math.Max(1, Value - 1),
                Key.End => Max,
                Key.Home => 1,
                _ when e.Key is >= Key.D1 and <= Key.D5 => e.Key - Key.D0,
                _ when e.Key is >= Key.NumPad1 and <= Key.NumPad5 => e.Key - Key.NumPad0,
                _ => (int?)null,
            };
            if (target is { } t) {
                Value = t;
                e.Handled = true;
            }
            // The base handler still runs, with Handled set when the key was used.
            base.OnKeyDown(e);
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new RatingPeer(this);

        /// <summary>The set <i>is</i> a rating, so it reads and sets through the range-value
        /// pattern rather than presenting five anonymous glyphs.</summary>
        private sealed class RatingPeer : FrameworkElementAutomationPeer, IRangeValueProvider {
            public RatingPeer(StarRating owner) : base(owner) { }
            private StarRating Rating => (StarRating)Owner;

            protected override string GetClassNameCore() => nameof(StarRating);
            protected override AutomationControlType GetAutomationControlTypeCore() =>
                AutomationControlType.Slider;
            protected override bool IsKeyboardFocusableCore() => true;
            public override object GetPattern(PatternInterface pattern) =>
                pattern == PatternInterface.RangeValue ? this : base.GetPattern(pattern);
            public double Value => Rating.Value;
            /// <summary>
            /// Minimum is 0 to cover "not rated", though SetValue only accepts 1 to Max.
            /// </summary>
            public double Minimum => 0;
            public double Maximum => Max;
            public double SmallChange => 1;
            public double LargeChange => 1;
            public bool IsReadOnly => !Rating.IsEnabled;
            public void SetValue(double value) {
                if (!Rating.IsEnabled) throw new ElementNotEnabledException();
                if (value is < 1 or > Max) throw new ArgumentOutOfRangeException(nameof(value));
                // Fractional values in range are rounded, so 2.6 sets three stars.
                Rating.Value = (int)Math.Round(value);
            }
        }

        private void Changed(int old, int value) {
            Paint();
            ValueChanged?.Invoke(this, EventArgs.Empty);
            // Tell UI Automation clients too.
            if (UIElementAutomationPeer.FromElement(this) is RatingPeer peer)
                peer.RaisePropertyChangedEvent(RangeValuePatternIdentifiers.ValueProperty, (double)old, (double)value);
        }

        private void Hover(int stars) { hover = stars; Paint(); }

        private void Paint() {
            // While the pointer hovers, the preview shows the hovered count instead of the stored
            // value.
            int preview = hover > 0 ? hover : Value;
            for (int s = 0; s < Max; s++) {
                bool on = s < preview;
                stars[s].Text = on ? Filled : Outline;
                stars[s].SetResourceReference(TextBlock.ForegroundProperty,
                    on ? "AccentFillColorDefaultBrush" : "TextFillColorSecondaryBrush");
            }
        }

        /// <summary>The keyboard ring, and only for keyboard — a mouse click takes
        /// focus too, but a pointer does not get the ring.</summary>
        private void ShowFocus(bool focused) {
            // A mouse click also focuses the control; checking the last input device keeps the
            // ring for keyboard focus only.
            if (focused && InputManager.Current.MostRecentInputDevice is KeyboardDevice)
                SetResourceReference(BorderBrushProperty, "TextFillColorPrimaryBrush");
            else
                BorderBrush = Brushes.Transparent;
        }
    }
}
