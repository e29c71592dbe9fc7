// Stand-in for NumericUpDownLib's LongUpDown (not served by NuGet here): a text box that holds a
// long Value, kept between MinValue and MaxValue.
using System.Windows;
using System.Windows.Controls;

namespace NumericUpDownLib
{
    /// <summary>
    /// A plain text box without the up and down buttons and step size that NumericUpDownLib's
    /// LongUpDown has.
    /// </summary>
    public class LongUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(long), typeof(LongUpDown),
            new FrameworkPropertyMetadata(0L, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((LongUpDown)d).Text = e.NewValue.ToString(), Begrenze));
        public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(nameof(MinValue), typeof(long), typeof(LongUpDown), new PropertyMetadata(long.MinValue));
        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(nameof(MaxValue), typeof(long), typeof(LongUpDown), new PropertyMetadata(long.MaxValue));

        public LongUpDown()
        {
            Text = "0";
            TextChanged += (s, e) => { if (long.TryParse(Text, out long wert)) Value = wert; };
        }

        public long Value { get => (long)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public long MinValue { get => (long)GetValue(MinValueProperty); set => SetValue(MinValueProperty, value); }
        public long MaxValue { get => (long)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }

        static object Begrenze(DependencyObject d, object wert)
        {
            var control = (LongUpDown)d;
            long v = (long)wert;
            return v < control.MinValue ? control.MinValue : v > control.MaxValue ? control.MaxValue : v;
        }
    }
}
