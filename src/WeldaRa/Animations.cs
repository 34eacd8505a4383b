/*
 * Static helpers that run WPF animations on dependency properties, with nearly every public method
 * routed into Generic, which either starts a DoubleAnimation or jumps straight to the target
 * value. The static settings DurationModifier, Disabled and EasingFunction are shared by all
 * calls. The modifier scales each duration, a modifier at or below 0.01 or Disabled skips
 * animating altogether, and a non-null easing function is set on every animation created. The
 * wrappers for opacity, size, glow, rotation, translation and scale first find or install the
 * transform or effect they need on the element and then animate one property of it. ShapeStroke
 * alone builds a ColorAnimation on a fresh brush.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace WeldaRa
{
    public static class Animations
    {
        /// <summary>
        /// Multiplies every duration in GetDuration: 2 doubles lengths, 0.5 halves them, and 0.01
        /// or below makes Generic and ShapeStroke jump to the target instead.
        /// </summary>
        public static double DurationModifier = 1;
        /// <summary>
        /// When true, Generic and ShapeStroke set the target value at once and call completed
        /// synchronously.
        /// </summary>
        public static bool Disabled = false;

        /// <summary>
        /// Null leaves the EasingFunction of new animations unset.
        /// </summary>
        private static IEasingFunction _easingFunction;

        public static IEasingFunction EasingFunction
        {
            get { return _easingFunction; }
            set { _easingFunction = value; }
        }

        private static Duration GetDuration(TimeSpan duration)
        {
            // Example: a 2 s request with DurationModifier 0.5 gives a 1 s Duration.
            return new Duration(TimeSpan.FromSeconds(duration.TotalSeconds * DurationModifier));
        }

        /// <summary>
        /// Performs an animation on a property of a given animation element.  The start value for the animation is set to the animated properties current value.
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="property">Dependency property to perform anmation on.</param>
        /// <param name="to">Animation target value.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void Generic(DependencyObject animElement, DependencyProperty property, double to, TimeSpan duration, EventHandler completed = null)
        {
            // A NaN start tells Generic to leave From unset, so the animation begins at the
            // property's current value.
            Generic(animElement, property, double.NaN, to, duration, completed);
        }

        /// <summary>
        /// Performs an animation on a property of a given animation element.  Explicit start value set for animation.
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="property">Dependency property to perform anmation on.</param>
        /// <param name="from">Animation start value.</param>
        /// <param name="to">Animation target value.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void Generic(DependencyObject animElement, DependencyProperty property, double from, double to,
            TimeSpan duration, EventHandler completed = null)
        {
            // A null element returns without calling completed.
            if (animElement == null) return;

            // If the animations are disabled, or the duration modifier is <= 0.01, the animations are disabled, or the duration time < 1ms jump to the destination value
            if (Disabled || DurationModifier <= 0.01 || duration.TotalSeconds < 0.001)
            {
                // to is set as a boxed double, so property must be a double-typed property.
                animElement.SetValue(property, to);
                // Called directly with a null sender and null args, unlike the Completed event of
                // a running animation.
                if (completed != null) completed(null, null);
                return;
            }

            // Equal from and to, or a non-positive duration, skips animating but still calls
            // completed. A NaN from never equals to, so the current-value overloads always animate
            // unless the skip above applies.
            if (from != to && duration.Ticks > 0)
            {
                var animation = new DoubleAnimation();
                // Duration is scaled here, so a change to DurationModifier after this call does
                // not affect an animation already built.
                animation.Duration = GetDuration(duration);
                if (EasingFunction != null) animation.EasingFunction = EasingFunction;
                // From is only set for a real number; NaN keeps the current value as the start.
                if (!double.IsNaN(from)) animation.From = from;
                animation.To = to;
                // Hooked before BeginAnimation, so the handler is in place when the animation
                // starts.
                if (completed != null) animation.Completed += completed;

                // An object that is neither Animatable nor UIElement fails the UIElement cast.
                if (animElement is Animatable) // Not all animatable objects are UIElements and vice-versa
                    ((Animatable)animElement).BeginAnimation(property, animation);
                else
                    ((UIElement)animElement).BeginAnimation(property, animation);
            }
            else
            {
                // No animation was started, so completion is reported here instead.
                if (completed != null)
                    completed(null, null);
            }
        }

        /// <summary>
        /// Replaces the brush's Transform and moves it 100000 units on both axes over 1000 seconds;
        /// only the Y animation reports completion.
        /// </summary>
        public static void LinearGradient(LinearGradientBrush lg, TimeSpan duration, EventHandler completed = null)
        {
            var transform = new TranslateTransform() {X = 0, Y = 0};
            lg.Transform = transform;
            double oldModifier = DurationModifier;
            // GetDuration reads the modifier synchronously inside Generic, so restoring it right
            // after the two calls leaves both animations at their full length; Disabled still
            // applies.
            DurationModifier = 1;
            Generic(transform, TranslateTransform.XProperty, 0, 100000, TimeSpan.FromSeconds(1000));
            Generic(transform, TranslateTransform.YProperty, 0, 100000, TimeSpan.FromSeconds(1000), completed);
            DurationModifier = oldModifier;
        }

        /// <summary>
        /// Performs an animation on the outline of a Shape.
        /// </summary>
        /// <param name="animElement">Shape element to perform the animation on.</param>
        /// <param name="from">Start color.</param>
        /// <param name="to">Target color.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void ShapeStroke(Shape animElement, Color from, Color to, TimeSpan duration, EventHandler completed = null)
        {
            // Equal colors or a non-positive duration do nothing: Stroke is left as it was and
            // completed is never called.
            if (from != to && duration.Ticks > 0)
            {

                // A new brush starting at from replaces Stroke on every call, so an animation on
                // the earlier brush no longer shows.
                var brush = new SolidColorBrush(from);
                animElement.Stroke = brush;



                // Unlike Generic, this check runs after Stroke is replaced, so a skipped animation
                // still leaves a brush showing to.
                if (Disabled || DurationModifier <= 0.01 || duration.TotalSeconds < 0.001)
                {
                    brush.SetValue(SolidColorBrush.ColorProperty, to);
                    if (completed != null) completed(null, null);

                    return;
                }

                // Built like Generic's DoubleAnimation: scaled duration, shared easing and the
                // completed handler attached.
                var animation = new ColorAnimation();
                animation.Duration = GetDuration(duration);
                if (EasingFunction != null) animation.EasingFunction = EasingFunction;
                animation.From = from;
                animation.To = to;
                if (completed != null) animation.Completed += completed;

                // The animation runs on the brush, not the shape, which is why the brush replaces
                // Stroke first.
                brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
            }
        }

        /// <summary>
        /// Performs an animation on the Opacity property of an animation defined .
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="toOpacity">Animation target opacity.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void Opacity(UIElement animElement, double toOpacity, TimeSpan duration, EventHandler completed = null)
        {
            // Starts from the element's current opacity through Generic's NaN path.
            Generic(animElement, UIElement.OpacityProperty, toOpacity, duration, completed);
        }

        /// <summary>
        /// Performs an animation on the Opacity property of an animation defined .
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="fromOpacity">Animation start opacity.</param>
        /// <param name="toOpacity">Animation target opacity.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void Opacity(UIElement animElement, double fromOpacity, double toOpacity, TimeSpan duration, EventHandler completed = null)
        {
            // Explicit start; equal start and target call completed without animating.
            Generic(animElement, UIElement.OpacityProperty, fromOpacity, toOpacity, duration, completed);
        }

        /// <summary>
        /// Performs an animation on the Width property of an animation defined.
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="toWidth">Animation target width.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void Width(UIElement animElement, double toWidth, TimeSpan duration, EventHandler completed = null)
        {
            // Animates FrameworkElement's Width from its current value.
            Generic(animElement, FrameworkElement.WidthProperty, toWidth, duration, completed);
        }

        /// <summary>
        /// Performs an animation on the Width property of an animation defined.
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="fromWidth">Animation start width.</param>
        /// <param name="toWidth">Animation target width.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void Width(UIElement animElement, double fromWidth, double toWidth, TimeSpan duration, EventHandler completed = null)
        {
            // Animates Width from fromWidth to toWidth through Generic.
            Generic(animElement, FrameworkElement.WidthProperty, fromWidth, toWidth, duration, completed);
        }

        /// <summary>
        /// Performs an animation on the Height property of an animation defined .
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="toHeight">Animation target height.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void Height(UIElement animElement, double toHeight, TimeSpan duration, EventHandler completed = null)
        {
            // Animates FrameworkElement's Height from its current value.
            Generic(animElement, FrameworkElement.HeightProperty, toHeight, duration, completed);
        }

        /// <summary>
        /// Performs an animation on the Height property of an animation defined.
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="fromHeight">Animation start height.</param>
        /// <param name="toHeight">Animation target height.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void Height(UIElement animElement, double fromHeight, double toHeight, TimeSpan duration, EventHandler completed = null)
        {
            // Animates Height from fromHeight to toHeight through Generic.
            Generic(animElement, FrameworkElement.HeightProperty, fromHeight, toHeight, duration, completed);
        }

        /// <summary>
        /// Performs an animation on the BlurRadius property of a DropShadowEffect attached to the UIElements Effect property.  The animation 'glows' the element.
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="toRadius">Animation target glow radius.</param>
        /// <param name="glowColor">Color of the glow.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void Glow(UIElement animElement, double toRadius, Color glowColor, TimeSpan duration, EventHandler completed = null)
        {
            // Starts the blur radius from its current value.
            Glow(animElement, double.NaN, toRadius, glowColor, duration, completed);
        }

        /// <summary>
        /// Performs an animation on the BlurRadius property of a DropShadowEffect attached to the UIElements Effect property.  The animation 'glows' the element.
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="fromRadius">Animation start glow radius.</param>
        /// <param name="toRadius">Animation target glow radius.</param>
        /// <param name="glowColor">Color of the glow.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void Glow(UIElement animElement, double fromRadius, double toRadius, Color glowColor, TimeSpan duration, EventHandler completed = null)
        {
            DropShadowEffect effect;

            // An existing DropShadowEffect is reused with its own color; glowColor is applied only
            // when a new effect is created.
            if (animElement.Effect == null || !(animElement.Effect is DropShadowEffect))
            {
                effect = new DropShadowEffect();
                // Zero direction and zero depth keep the shadow centred under the element, so it
                // spreads evenly around it.
                effect.Direction = 0;
                effect.Color = glowColor;
                effect.Opacity = 1;
                effect.ShadowDepth = 0;

                // Any other kind of effect on the element is replaced.
                animElement.Effect = effect;
            }
            else
            {
                effect = (DropShadowEffect)animElement.Effect;
            }

            // Generic receives the effect, an Animatable rather than a UIElement, so it takes the
            // Animatable branch.
            Generic(effect, DropShadowEffect.BlurRadiusProperty, fromRadius, toRadius, duration, completed);
        }

        /// <summary>
        /// Rotates an UIElement.  Creates a RotateTransform object and attaches it to UIElements RenderTransform property.
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="fromAngle">Animation start angle in degrees.</param>
        /// <param name="toAngle">Animation target angle in degrees.</param>
        /// <param name="centerX">Horizontal center of rotation.</param>
        /// <param name="centerY">Vertical center of rotation.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void Rotate(UIElement animElement, double fromAngle, double toAngle, double centerX, double centerY, TimeSpan duration, EventHandler completed = null)
        {
            // A new transform is created on every call and replaces any existing RenderTransform.
            var transform = new RotateTransform();
            transform.CenterX = centerX;
            transform.CenterY = centerY;

            animElement.RenderTransform = transform;

            // Angle goes from fromAngle to toAngle in degrees about the given centre.
            Generic(transform, RotateTransform.AngleProperty, fromAngle, toAngle, duration, completed);
        }

        /// <summary>
        /// Tranlates an UIElement on its X-Axis (horizontal).
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="toX">Animation target X-Position.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void TranslateX(UIElement animElement, double toX, TimeSpan duration, EventHandler completed = null)
        {
            TranslateTransform transform;

            // An existing TranslateTransform is reused, so X continues from where it is and Y is
            // kept; any other transform type is replaced.
            if (animElement.RenderTransform != null && animElement.RenderTransform is TranslateTransform)
            {
                transform = (TranslateTransform)animElement.RenderTransform;
            }
            else
            {
                transform = new TranslateTransform();
                animElement.RenderTransform = transform;
            }

            // Passes the current X as the start; if it already equals toX, Generic skips animating
            // and calls completed at once.
            Generic(transform, TranslateTransform.XProperty, transform.X, toX, duration, completed);
        }

        /// <summary>
        /// Tranlates an UIElement on its X-Axis (horizontal).
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="fromX">Animation start X-Position.</param>
        /// <param name="toX">Animation target X-Position.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void TranslateX(UIElement animElement, double fromX, double toX, TimeSpan duration, EventHandler completed = null)
        {
            // A new transform with Y reset to 0 replaces whatever RenderTransform was there,
            // dropping any earlier offset.
            var transform = new TranslateTransform();
            transform.X = fromX;
            transform.Y = 0;
            animElement.RenderTransform = transform;
            Generic(transform, TranslateTransform.XProperty, fromX, toX, duration, completed);
        }

        /// <summary>
        /// Tranlates an UIElement on its Y-Axis (vertical).
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="toY">Animation target Y-Position.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void TranslateY(UIElement animElement, double toY, TimeSpan duration, EventHandler completed = null)
        {
            TranslateTransform transform;
            // Same reuse rule as TranslateX: an existing translation keeps its X and continues
            // from its current Y.
            if (animElement.RenderTransform != null && animElement.RenderTransform is TranslateTransform)
            {
                transform = (TranslateTransform)animElement.RenderTransform;
            }
            else
            {
                transform = new TranslateTransform();
                animElement.RenderTransform = transform;
            }

            // Current Y is the start, so a call whose target equals the current Y only calls
            // completed.
            Generic(transform, TranslateTransform.YProperty, transform.Y, toY, duration, completed);
        }

        /// <summary>
        /// Tranlates an UIElement on its Y-Axis (vertical).
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="fromY">Animation start Y-Position.</param>
        /// <param name="toY">Animation target Y-Position.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void TranslateY(UIElement animElement, double fromY, double toY, TimeSpan duration, EventHandler completed = null)
        {
            // A new transform with X reset to 0 replaces any existing RenderTransform.
            var transform = new TranslateTransform();
            transform.X = 0;
            transform.Y = fromY;
            animElement.RenderTransform = transform;

            Generic(transform, TranslateTransform.YProperty, fromY, toY, duration, completed);
        }

        /// <summary>
        /// Animates an UIElement between two scale values set in toScaleX and toScaleY.
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="toScaleX">Animation target X-Axis scale value.</param>
        /// <param name="toScaleY">Animation target Y-Axis scale value.</param>
        /// <param name="centerX">Horizontal center of the scale transform.</param>
        /// <param name="centerY">Vertical center of the scale transform.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void Scale(UIElement animElement, double toScaleX, double toScaleY, double centerX, double centerY, TimeSpan duration, EventHandler completed = null)
        {
            // NaN starts let both axes begin at their current scale.
            Scale(animElement, double.NaN, double.NaN, toScaleX, toScaleY, centerX, centerY, duration, completed);
        }

        /// <summary>
        /// Animates an UIElement between two scale values set in fromScaleX/fromScaleY and toScaleX/toScaleY.
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="fromScaleX">Animation start X-Axis scale value.</param>
        /// <param name="fromScaleY">Animation start Y-Axis scale value.</param>
        /// <param name="toScaleX">Animation target X-Axis scale value.</param>
        /// <param name="toScaleY">Animation target Y-Axis scale value.</param>
        /// <param name="centerX">Horizontal center of the scale transform.</param>
        /// <param name="centerY">Vertical center of the scale transform.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void Scale(UIElement animElement, double fromScaleX, double fromScaleY, double toScaleX,
            double toScaleY, double centerX, double centerY, TimeSpan duration, EventHandler completed = null)
        {
            ScaleTransform scale;

            // An existing ScaleTransform is reused so both axes continue from their current
            // values; any other transform type is replaced.
            if (animElement.RenderTransform == null || !(animElement.RenderTransform is ScaleTransform))
            {
                scale = new ScaleTransform();
                animElement.RenderTransform = scale;
            }
            else
            {
                scale = (ScaleTransform)animElement.RenderTransform;
            }

            // The centre is overwritten even on a reused transform, so each call sets its own
            // pivot.
            scale.CenterX = centerX;
            scale.CenterY = centerY;
            animElement.RenderTransform = scale;

            // Only the Y animation carries completed; both use the same duration and easing, so
            // they finish together.
            Generic(scale, ScaleTransform.ScaleXProperty, fromScaleX, toScaleX, duration);
            Generic(scale, ScaleTransform.ScaleYProperty, fromScaleY, toScaleY, duration, completed);
        }

        /// <summary>
        /// Animates an UIElement along the X-Axis by given scale values.
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="toScaleX">Animation target X-Axis scale value.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void ScaleX(UIElement animElement, double toScaleX, TimeSpan duration, EventHandler completed = null)
        {
            // NaN start begins at the new transform's scale, since the overload it calls always
            // creates a fresh transform.
            ScaleX(animElement, double.NaN, toScaleX, duration, completed);
        }

        /// <summary>
        /// Animates an UIElement along the X-Axis by given scale values.
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="fromScaleX">Animation start X-Axis scale value.</param>
        /// <param name="toScaleX">Animation target X-Axis scale value.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void ScaleX(UIElement animElement, double fromScaleX, double toScaleX, TimeSpan duration, EventHandler completed = null)
        {
            // A new transform at scale 1 replaces any RenderTransform on every call, so a NaN
            // start begins at 1.
            var scale = new ScaleTransform();
            // The centre is in the element's own coordinates, 0.5 units from its top-left corner.
            scale.CenterX = scale.CenterY = 0.5;

            animElement.RenderTransform = scale;

            // Only ScaleX is animated; ScaleY stays at 1.
            Generic(scale, ScaleTransform.ScaleXProperty, fromScaleX, toScaleX, duration, completed);
        }

        /// <summary>
        /// Animates an UIElement along the Y-Axis by given scale values.
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="toScaleY">Animation target Y-Axis scale value.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void ScaleY(UIElement animElement, double toScaleY, TimeSpan duration, EventHandler completed = null)
        {
            // NaN start begins at 1 on the fresh transform the overload it calls creates.
            ScaleY(animElement, double.NaN, toScaleY, duration, completed);
        }

        /// <summary>
        /// Animates an UIElement along the Y-Axis by given scale values.
        /// </summary>
        /// <param name="animElement">Animation object to perform the animation on.</param>
        /// <param name="fromScaleY">Animation start Y-Axis scale value.</param>
        /// <param name="toScaleY">Animation target Y-Axis scale value.</param>
        /// <param name="duration">Animation duration.</param>
        /// <param name="completed">Method to execute after animation completed.  Leave null for no method execution.</param>
        public static void ScaleY(UIElement animElement, double fromScaleY, double toScaleY, TimeSpan duration, EventHandler completed = null)
        {
            // A new transform at scale 1 replaces any RenderTransform, with the same 0.5 centre as
            // ScaleX.
            var scale = new ScaleTransform();
            scale.CenterX = scale.CenterY = 0.5;

            animElement.RenderTransform = scale;

            // Only ScaleY is animated; ScaleX stays at 1.
            Generic(scale, ScaleTransform.ScaleYProperty, fromScaleY, toScaleY, duration, completed);
        }
    }
}
