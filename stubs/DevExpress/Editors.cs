// Stand-in for the DevExpress WPF editors (DevExpress.Xpf.Editors): DateEdit on a DatePicker, PasswordBoxEdit on a
// PasswordBox, PopupColorEdit on a TextBox holding #AARRGGBB. The real DevExpress library can't be had here.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DevExpress.Xpf.Editors
{
    /// <summary>
    /// Base of the editors: a control that shows one inner WPF control.
    /// </summary>
    public class BaseEdit : ContentControl
    {
        protected BaseEdit(Control editor)
        {
            this.Content = editor;
        }
    }

    public class DateEdit : BaseEdit
    {
        private readonly DatePicker picker;

        public DateEdit() : base(new DatePicker())
        {
            this.picker = (DatePicker)this.Content;
        }

        public DateTime DateTime
        {
            get { return this.picker.SelectedDate ?? DateTime.MinValue; }
            set { this.picker.SelectedDate = value; }
        }

        public void Clear()
        {
            this.picker.SelectedDate = null;
        }
    }

    public class PasswordBoxEdit : BaseEdit
    {
        private readonly PasswordBox box;

        public PasswordBoxEdit() : base(new PasswordBox())
        {
            this.box = (PasswordBox)this.Content;
        }

        public string Text
        {
            get { return this.box.Password; }
            set { this.box.Password = value ?? string.Empty; }
        }

        public void Clear()
        {
            this.box.Clear();
        }
    }

    public class PopupColorEdit : BaseEdit
    {
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
            "Color", typeof(Color), typeof(PopupColorEdit),
            new FrameworkPropertyMetadata(Colors.Transparent, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnColorChanged));

        private readonly TextBox box;

        public PopupColorEdit() : base(new TextBox())
        {
            this.box = (TextBox)this.Content;
            this.box.Text = this.Color.ToString();
            // The DevExpress editor picks the colour from a popup palette. This stub changes the
            // colour only when its text box loses focus, and puts back the current colour when
            // ColorConverter can't read the text.
            this.box.LostFocus += (s, e) =>
            {
                try
                {
                    this.Color = (Color)ColorConverter.ConvertFromString(this.box.Text);
                }
                catch (FormatException)
                {
                    this.box.Text = this.Color.ToString();
                }
            };
        }

        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        private static void OnColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PopupColorEdit edit = (PopupColorEdit)d;
            edit.box.Text = e.NewValue.ToString();
            edit.box.Background = new SolidColorBrush((Color)e.NewValue);
        }
    }
}
