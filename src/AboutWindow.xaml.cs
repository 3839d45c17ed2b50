/*
 * Builds and replays an intro animation on the single Stage canvas, then fades in the title,
 * footer and replay hint defined in the XAML. Play is the only entry point; it runs on Loaded and
 * on every click on the stage. It wipes the canvas and clears held animations, then calls the Add
 * and Make helpers, each of which adds elements to Stage and schedules its own fades and moves
 * through Animate. Timing is absolute: every animation gets a begin delay in seconds from the
 * moment Play runs, so the order of backdrop, folders, flying tiles, folder pops and title comes
 * from those delays, not from chained events.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Navigation;

namespace FileSorter;

/// <summary>
/// About box with a doodle intro: the folder-kind shelf draws itself, files stream
/// in behind it like a shuffle, then the name settles in - once, and again on
/// every click. One canvas, eased animations.
/// </summary>
public partial class AboutWindow : Window
{
    /// <summary>
    /// Stage size in device-independent units, matching the 640 by 440 grid in the XAML; the star
    /// and comet ranges and the lane layout are computed from it.
    /// </summary>
    private const double W = 640, H = 440;

    // The classifier's kinds, lit-to-dark.
    private static readonly (string Tag, string Folder, Color Color)[] Kinds =
    [
        ("LIGHT", "LIGHTS", Color.FromRgb(0x22, 0xD3, 0xEE)),
        ("DARK",  "DARKS",  Color.FromRgb(0xA7, 0x8B, 0xFA)),
        ("FLAT",  "FLATS",  Color.FromRgb(0xFB, 0xBF, 0x24)),
        ("BIAS",  "BIAS",   Color.FromRgb(0xFB, 0x71, 0x85)),
    ];

    /// <summary>
    /// Folder outline drawn in a 72 by 46 box with a tab at top left; AddFolder stretches it to
    /// exactly that size, so the coordinates map one to one.
    /// </summary>
    private static readonly Geometry FolderShape = Geometry.Parse("M0,7 Q0,0 7,0 L25,0 L32,7 L65,7 Q72,7 72,14 L72,39 Q72,46 65,46 L7,46 Q0,46 0,39 Z");

    public AboutWindow()
    {
        InitializeComponent();

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        // Version.Build is -1 when the assembly version has only two parts, so it is clamped to 0
        // and 1.4 shows as 1.4.0. With no version at all, the XAML placeholder text stays.
        if (version is not null) VersionText.Text = $"Version {version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";

        Loaded += (_, _) => Play();
        Stage.MouseLeftButtonDown += (_, _) => Play();
        // A null background would let clicks fall through the empty parts of the canvas, while a
        // transparent brush makes every pixel hit-testable; every added shape turns hit testing
        // off, so clicks reach the canvas.
        Stage.Background = Brushes.Transparent; // whole stage is the button
        Stage.Cursor = Cursors.Hand;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Site_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // On .NET Core, UseShellExecute defaults to false and must be set so the URL goes to
            // the shell, which opens the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
            { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open the website");
        }
        // Set in both the success and failure cases, so the hyperlink does not also try to
        // navigate on its own.
        e.Handled = true;
    }

    private void Play()
    {
        // A new Random on each run, so star positions and tile paths differ on every replay.
        var rnd = new Random();
        // Clearing the canvas drops every element from the previous run, but not their animations:
        // the forever twinkles (on opacity) and nebula drifts (on the translate) are released
        // first. The XAML elements outside the canvas survive and are reset by hand below.
        foreach (UIElement child in Stage.Children)
        {
            child.BeginAnimation(UIElement.OpacityProperty, null);
            (child.RenderTransform as TranslateTransform)?.BeginAnimation(TranslateTransform.XProperty, null);
        }
        Stage.Children.Clear();
        Reset(TitleBlock);
        Reset(Footer);
        Reset(ReplayHint);
        // Same release-then-set as Reset, here for the star's rotation, so the reveal can turn it
        // from -144 degrees again.
        LogoSpin.BeginAnimation(RotateTransform.AngleProperty, null);
        LogoSpin.Angle = -144;

        // Backdrop drawn AFTER the wipe: nebulae breathe, stars twinkle, a comet
        // sweeps, then folders rise out of the bottom edge.
        AddNebulae();
        AddStars(rnd);
        AddComet(0.35);

        int lanes = Kinds.Length;
        double[] centerX = new double[lanes];
        var folders = new FrameworkElement[lanes];
        for (int k = 0; k < lanes; k++)
        {
            // Lanes are 128 apart and centred on the stage: with four kinds the offsets run from
            // -1.5 to 1.5, giving centres 128, 256, 384 and 512. Folders start fading in at 1.35
            // s, each 0.08 s after the previous one.
            centerX[k] = W / 2 + (k - (lanes - 1) / 2.0) * 128;
            folders[k] = AddFolder(Kinds[k], centerX[k], 292, 1.35 + k * 0.08);
        }

        // Tiles stream in, newest on top - a deck being shuffled.
        var perLaneCount = new int[lanes];
        // Twenty tiles dealt round-robin across the lanes, five per lane with four kinds.
        for (int i = 0; i < 20; i++)
        {
            int lane = i % lanes;
            var tile = MakeTile(Kinds[lane]);
            Stage.Children.Add(tile);

            // Start point is x from 40 to 560 and y from 60 to 230, in the upper part of the stage
            // above the folders.
            double tx = 40 + rnd.NextDouble() * (W - 120), ty = 60 + rnd.NextDouble() * 170;
            // Subtracting half the 42-wide tile centres it on the lane, with up to 3 units of
            // jitter either way.
            double landX = centerX[lane] - 21 + (rnd.NextDouble() - 0.5) * 6;
            // Each tile in a lane lands 7 units higher than the previous one, so the five per lane
            // land at 268, 261, 254, 247 and 240.
            int landY = 268 - (perLaneCount[lane]++ * 7); // stacking up inside the folder
            // Position comes entirely from the translate transform below, so the canvas offset is
            // pinned to the origin.
            Canvas.SetLeft(tile, 0);
            Canvas.SetTop(tile, 0);
            // Uses the count already incremented above, so z-index starts at 11, above the
            // folders' 5, and later tiles in a lane draw over earlier ones.
            Panel.SetZIndex(tile, 10 + perLaneCount[lane]);

            var move = new TranslateTransform(tx, ty);
            // Rotation and scale pivot on (21, 12), the centre of the 42 by 24 tile, so it turns
            // and grows in place; the start angle lies between -38 and 38 degrees.
            var spin = new RotateTransform(-38 + rnd.NextDouble() * 76, 21, 12);
            var scale = new ScaleTransform(0.4, 0.4, 21, 12);
            // Children apply in order: scale and spin about the tile centre first, then the move,
            // so the pivot travels with the tile.
            tile.RenderTransform = new TransformGroup { Children = { scale, spin, move } };
            tile.Opacity = 0;

            // Each tile appears at a random moment between 0.6 and 1.3 s, fading in while it
            // scales from 0.4 to full size with a slight overshoot.
            double begin = 0.6 + rnd.NextDouble() * 0.7;
            Animate(tile, UIElement.OpacityProperty, 0, 1, begin, 0.35);
            Animate(scale, ScaleTransform.ScaleXProperty, 0.4, 1, begin, 0.45, new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 });
            Animate(scale, ScaleTransform.ScaleYProperty, 0.4, 1, begin, 0.45, new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 });

            // All flights target one long timeline - the logo below waits for it.
            double land = 1.95 + i * 0.065;
            var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
            // Flights start in deal order 0.065 s apart, from 1.95 s for the first tile to 3.185 s
            // for the twentieth, each lasting 0.85 s.
            Animate(move, TranslateTransform.XProperty, tx, landX, land, 0.85, ease);
            Animate(move, TranslateTransform.YProperty, ty, landY, land, 0.85, ease);
            // The final tilt is random within plus or minus 4 degrees, so the stacked tiles look
            // loosely piled.
            Animate(spin, RotateTransform.AngleProperty, spin.Angle, (rnd.NextDouble() - 0.5) * 8, land, 0.85, ease); // settle straight
        }

        // Files rest in the folders, then the folders pop one after another.
        double popBegin = 3.95;
        for (int k = 0; k < lanes; k++)
        {
            // Pop: a quick rise-and-settle, just the lift of being grabbed.
            var pop = (TranslateTransform)folders[k].Tag!;
            // The cast relies on AddFolder storing the pop transform in Tag. Each pop lifts 5
            // units in 0.14 s and auto-reverses back, with lanes starting 0.06 s apart.
            Animate(pop, TranslateTransform.YProperty, 0, -5, popBegin + k * 0.06, 0.14,
                new QuadraticEase(), autoReverse: true);
        }

        // Logo reveal follows the last folder's pop.
        double revealAt = popBegin + 0.2;
        // The title fades in and slides down 12 units while the star turns from -144 degrees to
        // rest, all starting at 4.15 s.
        Animate(TitleBlock, UIElement.OpacityProperty, 0, 1, revealAt, 0.8);
        var titleSlide = new TranslateTransform(0, -12);
        // A new transform on each run replaces the previous one together with any animation held
        // on it.
        TitleBlock.RenderTransform = titleSlide;
        Animate(titleSlide, TranslateTransform.YProperty, -12, 0, revealAt, 0.8, new CubicEase { EasingMode = EasingMode.EaseOut });
        // The star spins in, then settles.
        Animate(LogoSpin, RotateTransform.AngleProperty, -144, 0, revealAt, 1.1, new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 });
        // The footer follows 0.6 s after the title starts, and the replay hint 1.6 s after.
        Animate(Footer, UIElement.OpacityProperty, 0, 1, revealAt + 0.6, 0.6);
        Animate(ReplayHint, UIElement.OpacityProperty, 0, 1, revealAt + 1.6, 0.8);
    }

    private static void Reset(UIElement element)
    {
        // Once finished, an animation still holds its end value over any local value, so it must
        // be removed first; otherwise setting opacity to 0 would have no visible effect.
        element.BeginAnimation(UIElement.OpacityProperty, null);
        element.Opacity = 0;
    }

    private static void Animate(IAnimatable target, DependencyProperty property,
        double from, double to, double begin, double seconds, IEasingFunction? ease = null,
        bool autoReverse = false, bool forever = false)
    {
        // Wraps a DoubleAnimation from one value to another, with a begin delay and duration in
        // seconds; with the default fill behaviour it holds the end value once done. AutoReverse
        // doubles the run time.
        var anim = new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds))
        {
            BeginTime = TimeSpan.FromSeconds(begin),
            EasingFunction = ease,
            AutoReverse = autoReverse
        };
        if (forever) anim.RepeatBehavior = RepeatBehavior.Forever;
        // BeginAnimation replaces any animation already on that property, so a later call on the
        // same target and property cancels the earlier one.
        target.BeginAnimation(property, anim);
    }

    private void AddNebulae()
    {
        // Three ellipses keyed to the gradient brushes in the window resources; some extend past
        // the left or right edge, and the clipping canvas cuts them off.
        AddNebula("NebulaViolet", 520, 220, 220, 20, -24);
        AddNebula("NebulaTeal",   380, 160, -60, 150, 18);
        AddNebula("NebulaRed",    300, 140, 380, 170, -14);
    }

    private void AddStars(Random rnd)
    {
        Color[] tints = [Colors.White, Color.FromRgb(0xA5, 0xF3, 0xFC), Color.FromRgb(0xFD, 0xE6, 0x8A), Color.FromRgb(0xC7, 0xD2, 0xFE)];
        // 120 stars, each in one of four tints and placed anywhere on the stage.
        for (int i = 0; i < 120; i++)
        {
            // About 8 percent of stars are 2.6 units across; the rest range from 0.8 to 2.2.
            double d = rnd.NextDouble() < 0.08 ? 2.6 : 0.8 + rnd.NextDouble() * 1.4; // a few larger, brighter ones
            var star = new Ellipse { Width = d, Height = d, Fill = new SolidColorBrush(tints[rnd.Next(tints.Length)]), IsHitTestVisible = false, Opacity = 0 };
            Canvas.SetLeft(star, rnd.NextDouble() * W);
            Canvas.SetTop(star, rnd.NextDouble() * H);
            Stage.Children.Add(star);

            // Each star is born at a random time within the first 0.9 s and fades to a peak
            // opacity between 0.35 and 1.
            double peak = 0.35 + rnd.NextDouble() * 0.65, at = rnd.NextDouble() * 0.9;
            Animate(star, UIElement.OpacityProperty, 0, peak, at, 0.6); // born
            // The twinkle dims to a quarter of the peak and back, each half-cycle lasting 1.2 to
            // 3.8 s, starting up to 2 s after the birth fade ends.
            var twinkle = new DoubleAnimation(peak, peak * 0.25, TimeSpan.FromSeconds(1.2 + rnd.NextDouble() * 2.6))
            { BeginTime = TimeSpan.FromSeconds(at + 0.6 + rnd.NextDouble() * 2.0), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            // Composed on top of the birth fade so that one is not cut off.
            var storyboard = new Storyboard();
            Storyboard.SetTarget(twinkle, star);
            Storyboard.SetTargetProperty(twinkle, new PropertyPath(UIElement.OpacityProperty));
            storyboard.Children.Add(twinkle);
            storyboard.Begin(star, HandoffBehavior.Compose);
        }
    }

    private void AddComet(double begin)
    {
        // A comet: its own mini-stage with the body at the right end and the
        // gradient trail running behind it - the whole mini-stage is tilted,
        // then swept across, so body, glow and tail travel together.
        var comet = new Canvas { Width = 170, Height = 10, IsHitTestVisible = false };
        // Horizontal gradient at angle 0, transparent at the left end and bright at the right, so
        // the tail fades out behind the head.
        var trail = new Rectangle
        {
            Width = 160, Height = 2.4, RadiusX = 1.2, RadiusY = 1.2,
            Fill = new LinearGradientBrush(Color.FromArgb(0, 0x22, 0xD3, 0xEE), Color.FromArgb(0xEE, 0xA5, 0xF3, 0xFC), 0)
        };
        Canvas.SetTop(trail, 3.8);
        var head = new Ellipse { Width = 8, Height = 8, Fill = Brushes.White, Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(0x22, 0xD3, 0xEE), BlurRadius = 12, ShadowDepth = 0, Opacity = 1 } };
        // The 8-wide head spans 156 to 164, overlapping the end of the 160-wide trail; at top 1
        // its centre lines up with the trail's middle at 5.
        Canvas.SetLeft(head, 156);
        Canvas.SetTop(head, 1);
        comet.Children.Add(trail);
        comet.Children.Add(head);

        var across = new TranslateTransform(-220, 0);
        // Rotation comes before the translation, so the 14-degree tilt about the comet's centre
        // (85, 5) stays fixed while the whole group slides.
        comet.RenderTransform = new TransformGroup
        {
            Children = { new RotateTransform(14, comet.Width / 2, 5), across }
        };
        Canvas.SetLeft(comet, 0);
        Canvas.SetTop(comet, 40);
        comet.Opacity = 0;
        Stage.Children.Add(comet);

        Animate(comet, UIElement.OpacityProperty, 0, 1, begin, 0.2);
        var easeIn = new QuadraticEase { EasingMode = EasingMode.EaseIn };
        // Over 1.5 s it moves from 220 units left of the stage to 40 past the right edge and 170
        // down, so from its top of 40 it ends near y 210, speeding up as it goes.
        Animate(across, TranslateTransform.XProperty, -220, W + 40, begin, 1.5, easeIn);
        Animate(across, TranslateTransform.YProperty, 0, 170, begin, 1.5, easeIn);
    }

    // A tag-coloured folder growing out of the bottom edge.
    private FrameworkElement AddFolder((string Tag, string Folder, Color Color) kind, double centerX, double top, double begin)
    {
        // The 96-wide panel is placed at centerX - 48, which centres it on the lane; the 72-wide
        // shape and the label are centred inside it.
        var panel = new StackPanel { Width = 96, IsHitTestVisible = false };
        var shape = new Path
        {
            Data = FolderShape, Width = 72, Height = 46, Stretch = System.Windows.Media.Stretch.Fill,
            StrokeThickness = 1.4, Stroke = new SolidColorBrush(kind.Color),
            Fill = new LinearGradientBrush(Color.FromArgb(0x55, kind.Color.R, kind.Color.G, kind.Color.B), Color.FromArgb(0xCC, (byte)(kind.Color.R / 5), (byte)(kind.Color.G / 5), (byte)(kind.Color.B / 4)), 90),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = kind.Color, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.45 }
        };
        panel.Children.Add(shape);
        panel.Children.Add(new TextBlock
        {
            Text = kind.Folder, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(kind.Color),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 5, 0, 0)
        });
        Canvas.SetLeft(panel, centerX - 48);
        Canvas.SetTop(panel, top);
        // Separate transforms let the entry rise and the later pop both animate Y without
        // replacing each other; inside one group their offsets add.
        TranslateTransform rise = new TranslateTransform(), pop = new TranslateTransform(); // rise + pop
        panel.RenderTransform = new TransformGroup { Children = { rise, pop } };
        // Play reads this back with a cast, so Tag must stay this TranslateTransform.
        panel.Tag = pop; // addressable transform for the pop
        panel.Opacity = 0;
        // Z-index 5 keeps folders under the tiles, which start at 11.
        Panel.SetZIndex(panel, 5);
        Stage.Children.Add(panel);

        // Fades in over 0.5 s while rising 14 units into place.
        Animate(panel, UIElement.OpacityProperty, 0, 1, begin, 0.5);
        Animate(rise, TranslateTransform.YProperty, 14, 0, begin, 0.5, new CubicEase { EasingMode = EasingMode.EaseOut });
        return panel;
    }

    // A miniature list-row icon: rounded square with the kind's tag.
    private static Border MakeTile((string Tag, string Folder, Color Color) kind) => new()
    {
        Width = 42, Height = 24, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1.2),
        BorderBrush = new SolidColorBrush(kind.Color),
        Background = new LinearGradientBrush(Color.FromArgb(0xF0, 0x0B, 0x12, 0x30), Color.FromArgb(0xF0, (byte)(kind.Color.R / 4), (byte)(kind.Color.G / 4), (byte)(kind.Color.B / 3)), 90),
        IsHitTestVisible = false,
        Child = new TextBlock
        {
            Text = kind.Tag, FontSize = 8.5, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(kind.Color),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        }
    };

    // Nebula ellipse with its own slow looping drift (own TranslateTransform).
    private void AddNebula(string key, double w, double h, double x, double y, double drift)
    {
        // FindResource throws if the key is not found in the resources, so each key must match one
        // defined in the XAML.
        var e = new Ellipse { Width = w, Height = h, Fill = (Brush)FindResource(key), IsHitTestVisible = false, Opacity = 0 };
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        Stage.Children.Add(e);
        Animate(e, UIElement.OpacityProperty, 0, 1, 0.1, 1.6);
        var move = new TranslateTransform();
        e.RenderTransform = move;
        // The drift swings the x offset between 0 and drift over 9 s and back, an 18 s loop that
        // runs until the next Play releases it; the fade-in starts at 0.1 s.
        Animate(move, TranslateTransform.XProperty, 0, drift, 0, 9, new SineEase { EasingMode = EasingMode.EaseInOut }, autoReverse: true, forever: true);
    }
}
