/*
 * A plain View that exposes its own bindable Text, TextColor, FontAttributes and FontSize. Their
 * defaults are an empty string, black, no attributes and size 16. All four use two-way binding, so
 * a bound source is updated when the view changes them. Each setter returns early on an unchanged
 * value, so notifications are raised only on a real change. The class only declares and stores
 * these values, and whatever displays the text has to read them from these properties.
 */
using Xamarin.Forms;

namespace TalsaTia.Controls
{
    /// <summary>
    /// Deriving from View rather than Label means none of Label's properties are inherited, so
    /// these four are the only text settings this control has.
    /// </summary>
    public class SimpleSelectableLabel : View
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(
                propertyName: nameof( Text ),
                returnType: typeof( string ),
                declaringType: typeof( SimpleSelectableLabel ),
                defaultValue: "",
                defaultBindingMode: BindingMode.TwoWay );

        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(
                propertyName: nameof( TextColor ),
                returnType: typeof( Color ),
                declaringType: typeof( SimpleSelectableLabel ),
                defaultValue: Color.Black,
                defaultBindingMode: BindingMode.TwoWay );

        public static readonly BindableProperty FontAttributesProperty =
            BindableProperty.Create(
                propertyName: nameof( FontAttributes ),
                returnType: typeof( FontAttributes ),
                declaringType: typeof( SimpleSelectableLabel ),
                defaultValue: FontAttributes.None,
                defaultBindingMode: BindingMode.TwoWay );

        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create(
                propertyName: nameof( FontSize ),
                returnType: typeof( double ),
                declaringType: typeof( SimpleSelectableLabel ),
                defaultValue: 16d,
                defaultBindingMode: BindingMode.TwoWay );

        public string Text
        {
            get => (string)GetValue( TextProperty );
            set
            {
                // string.Equals accepts null, so setting null while Text is "" counts as a change
                // and is stored.
                if ( string.Equals( Text, value ) )
                    return;
                SetValue( TextProperty, value );
                OnPropertyChanged( nameof( Text ) );
            }
        }

        public Color TextColor
        {
            get => (Color)GetValue( TextColorProperty );
            set
            {
                if ( TextColor == value )
                    return;
                SetValue( TextColorProperty, value );
                OnPropertyChanged( nameof( TextColor ) );
            }
        }

        public FontAttributes FontAttributes
        {
            get => (FontAttributes)GetValue( FontAttributesProperty );
            set
            {
                if ( FontAttributes == value )
                    return;
                SetValue( FontAttributesProperty, value );
                OnPropertyChanged( nameof( FontAttributes ) );
            }
        }

        /// <summary>
        /// FontSizeConverter lets XAML supply a named size such as "Large" as well as a plain
        /// number.
        /// </summary>
        [TypeConverter( typeof( FontSizeConverter ) )]
        public double FontSize
        {
            get => (double)GetValue( FontSizeProperty );
            set
            {
                // The comparison is exact, so only a bit-identical double is skipped.
                if ( FontSize == value )
                    return;
                SetValue( FontSizeProperty, value );
                OnPropertyChanged( nameof( FontSize ) );
            }
        }
    }
}
