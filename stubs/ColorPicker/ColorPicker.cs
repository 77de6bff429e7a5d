// Stand-in for the WPF toolkit's ColorPicker: a drop-down of the named colours with the members
// the apps use (SelectedColor and SelectedColorChanged).
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    public class ColorPicker : ComboBox
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor), typeof(Color?), typeof(ColorPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, onSelectedColorChanged));

        public static readonly RoutedEvent SelectedColorChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(SelectedColorChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<Color?>), typeof(ColorPicker));

        public ColorPicker()
        {
            foreach (PropertyInfo p in typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                Color c = (Color)p.GetValue(null);
                Items.Add(new ComboBoxItem { Content = p.Name, Tag = c, Background = new SolidColorBrush(c) });
            }
        }

        public Color? SelectedColor
        {
            get { return (Color?)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<Color?> SelectedColorChanged
        {
            add { AddHandler(SelectedColorChangedEvent, value); }
            remove { RemoveHandler(SelectedColorChangedEvent, value); }
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (SelectedItem is ComboBoxItem item)
                SelectedColor = (Color)item.Tag;
        }

        private static void onSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (ColorPicker)d;
            picker.SelectedItem = picker.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (Color)i.Tag == (Color?)e.NewValue);
            picker.RaiseEvent(new RoutedPropertyChangedEventArgs<Color?>((Color?)e.OldValue, (Color?)e.NewValue, SelectedColorChangedEvent));
        }
    }
}
