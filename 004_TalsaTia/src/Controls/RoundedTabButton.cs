/*
 * An ImageButton that carries four bindable boolean flags, one per corner, each saying whether
 * that corner is rounded. All four default to true, so a button with no settings has every corner
 * rounded. Each setter returns early when the value is unchanged, so change notifications are
 * raised only on a real change. The class only stores the flags. Nothing here reads them to shape
 * the button, so whatever draws the corners must read them through these properties or their
 * BindableProperty fields.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TalsaTia.Controls
{
    /// <summary>
    /// Setting a flag to false marks that corner as square, for example so the outer edges of
    /// adjacent tabs stay rounded while the shared edges stay flat.
    /// </summary>
    public class RoundedTabButton : ImageButton
    {
        public bool CornerRadiusTopLeft
        {
            get => (bool)GetValue( CornerRadiusTopLeftProperty );
            set
            {
                // Skipping equal values keeps bindings from seeing a notification when nothing
                // changed.
                if ( CornerRadiusTopLeft == value )
                    return;
                SetValue( CornerRadiusTopLeftProperty, value );
                OnPropertyChanged( nameof( CornerRadiusTopLeft ) );
            }
        }

        public bool CornerRadiusTopRight
        {
            get => (bool)GetValue( CornerRadiusTopRightProperty );
            set
            {
                if ( CornerRadiusTopRight == value )
                    return;
                SetValue( CornerRadiusTopRightProperty, value );
                OnPropertyChanged( nameof( CornerRadiusTopRight ) );
            }
        }

        public bool CornerRadiusBottomLeft
        {
            get => (bool)GetValue( CornerRadiusBottomLeftProperty );
            set
            {
                if ( CornerRadiusBottomLeft == value )
                    return;
                SetValue( CornerRadiusBottomLeftProperty, value );
                OnPropertyChanged( nameof( CornerRadiusBottomLeft ) );
            }
        }

        public bool CornerRadiusBottomRight
        {
            get => (bool)GetValue( CornerRadiusBottomRightProperty );
            set
            {
                if ( CornerRadiusBottomRight == value )
                    return;
                SetValue( CornerRadiusBottomRightProperty, value );
                OnPropertyChanged( nameof( CornerRadiusBottomRight ) );
            }
        }

        /// <summary>
        /// BindingMode.OneWay means a binding pushes source values into the button and never writes
        /// the flag back to the source.
        /// </summary>
        public static readonly BindableProperty CornerRadiusTopLeftProperty = BindableProperty.Create(
            propertyName: nameof( CornerRadiusTopLeft ),
            returnType: typeof( bool ),
            declaringType: typeof( RoundedTabButton ),
            defaultValue: true,
            defaultBindingMode: BindingMode.OneWay );

        public static readonly BindableProperty CornerRadiusTopRightProperty = BindableProperty.Create(
            propertyName: nameof( CornerRadiusTopRight ),
            returnType: typeof( bool ),
            declaringType: typeof( RoundedTabButton ),
            defaultValue: true,
            defaultBindingMode: BindingMode.OneWay );

        public static readonly BindableProperty CornerRadiusBottomLeftProperty = BindableProperty.Create(
            propertyName: nameof( CornerRadiusBottomLeft ),
            returnType: typeof( bool ),
            declaringType: typeof( RoundedTabButton ),
            defaultValue: true,
            defaultBindingMode: BindingMode.OneWay );

        /// <summary>
        /// Same pattern as the other three corners: a boolean, default true, one-way binding.
        /// </summary>
        public static readonly BindableProperty CornerRadiusBottomRightProperty = BindableProperty.Create(
            propertyName: nameof( CornerRadiusBottomRight ),
            returnType: typeof( bool ),
            declaringType: typeof( RoundedTabButton ),
            defaultValue: true,
            defaultBindingMode: BindingMode.OneWay );
    }
}
