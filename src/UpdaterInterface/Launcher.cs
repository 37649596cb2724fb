/*
 * Builds a fixed-size, borderless launcher window in code on a Canvas, with every element at an
 * absolute pixel position. Loading the window and pressing "Проверить" both call Check, which runs
 * ShowOnline and Update in parallel under one token from the closing source, so closing the window
 * cancels both. Update reports progress through Show, and only its result decides, via SetReady,
 * whether "Играть" is enabled. Neither task lets an exception escape: Fail appends each error to
 * the message line. Play starts the game from the system subfolder with the launcher's arguments
 * quoted again, and closes the window only if that start succeeded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using UpdaterCore;

namespace UpdaterInterface
{
    /// <summary>
    /// The launcher window, built in code on SitePaint's surfaces. When loaded, and on "Проверить",
    /// it fetches the online counts and runs the update of the folder that holds Updater.exe;
    /// "Играть" starts the game once the update is ready.
    /// </summary>
    public sealed class Launcher : Window
    {
        /// <summary>
        /// Width in pixels of both progress tracks and of the path and message lines; Show scales
        /// the bar fills against it.
        /// </summary>
        private const double BarWidth = 615;
        /// <summary>
        /// Rows of the online list, in this order; each name is also the key looked up in the
        /// fetched counts, so a name the fetch does not return shows "—".
        /// </summary>
        private static readonly string[] Servers = { "real", "fires", "frozen", "marvel", "deathgame" };
        private static readonly Brush Dim = new SolidColorBrush(Color.FromRgb(196, 168, 146));
        private readonly string[] args;
        /// <summary>
        /// The directory the running executable was loaded from; both the update and Play work
        /// relative to it.
        /// </summary>
        private readonly string folder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Cancelled when the window closes; Check hands its token to the fetch and the update so
        /// that they stop with the window.
        /// </summary>
        private readonly CancellationTokenSource closing = new CancellationTokenSource();
        /// <summary>
        /// Count cell of each server row, filled by the constructor and rewritten by ShowOnline
        /// after every fetch.
        /// </summary>
        private readonly Dictionary<string, TextBlock> online = new Dictionary<string, TextBlock>();
        private readonly TextBlock phase = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold };
        private readonly TextBlock path = new TextBlock { FontSize = 13, Foreground = Dim, Width = BarWidth, TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly TextBlock counts = new TextBlock { FontSize = 13, Foreground = Dim };
        private readonly TextBlock message = new TextBlock { FontSize = 13, Width = BarWidth, Height = 40, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(255, 128, 96)) };
        /// <summary>
        /// Fill rectangles for the current file and for the whole update; both start at zero width.
        /// </summary>
        private readonly Rectangle fileBar = Bar(), totalBar = Bar();
        private readonly Button play = PaintedButton("Играть", SitePaint.Button(210, 54, true), 210, 54, 14, 19);
        private readonly Button check = PaintedButton("Проверить", SitePaint.Button(190, 54, false), 190, 54, 14, 17);

        public Launcher(string[] args)
        {
            this.args = args;
            Title = "Updater";
            Width = 1042;
            Height = 739;
            // With no system frame, the drag strip and the minimize and close buttons placed below
            // take over moving, minimizing and closing the window.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new ImageBrush(SitePaint.Backdrop());
            Foreground = new SolidColorBrush(Color.FromRgb(245, 232, 214));
            FontFamily = new FontFamily("Segoe UI");
            Canvas root = new Canvas();
            Content = root;

            // The top strip drags the window; its shadow is already in the backdrop.
            Border strip = new Border { Width = 1042, Height = 32, Background = Brushes.Transparent };
            // DragMove only works while the left mouse button is held, which is why it is hooked
            // to MouseLeftButtonDown.
            strip.MouseLeftButtonDown += delegate { DragMove(); };
            Place(root, strip, 0, 0);
            Button minimize = PaintedButton("—", Brushes.Transparent, 46, 32, 0, 14);
            minimize.Click += delegate { WindowState = WindowState.Minimized; };
            Place(root, minimize, 950, 0);
            Button close = PaintedButton("✕", Brushes.Transparent, 46, 32, 0, 14);
            close.Click += delegate { Close(); };
            // The close button at 996 with width 46 ends exactly at the window's right edge of
            // 1042; minimize sits just left of it.
            Place(root, close, 996, 0);

            Place(root, new Border { Width = 989, Height = 58, CornerRadius = new CornerRadius(19), Background = SitePaint.Header(989, 58) }, 26, 48);
            Canvas panel = new Canvas();
            // The lower panel has its own canvas, so everything placed into it below is positioned
            // from the panel's top-left corner at (26, 448), not from the window's.
            Place(root, new Border { Width = 989, Height = 278, CornerRadius = new CornerRadius(18), Background = SitePaint.Panel(989, 278), Child = panel }, 26, 448);

            StackPanel list = new StackPanel { Margin = new Thickness(22, 16, 22, 16) };
            list.Children.Add(new TextBlock { Text = "Онлайн", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
            foreach (string server in Servers)
            {
                // A DockPanel lets the server name fill the row while its count sits at the right
                // edge.
                DockPanel row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                online[server] = new TextBlock { Text = "—", FontSize = 15, FontWeight = FontWeights.SemiBold };
                DockPanel.SetDock(online[server], Dock.Right);
                // The docked count has to be added before the name, because the DockPanel
                // stretches its last child over the remaining space.
                row.Children.Add(online[server]);
                row.Children.Add(new TextBlock { Text = server, FontSize = 15, Foreground = Dim });
                list.Children.Add(row);
            }
            Place(panel, new Border { Width = 300, Height = 230, CornerRadius = new CornerRadius(14), Background = SitePaint.Footer(300, 230), Child = list }, 24, 24);

            Place(panel, phase, 350, 26);
            Place(panel, path, 350, 60);
            Place(panel, Track(fileBar), 350, 90);
            Place(panel, Track(totalBar), 350, 112);
            Place(panel, counts, 350, 128);
            Place(panel, message, 350, 152);
            Place(panel, check, 555, 200);
            Place(panel, play, 765, 200);

            // Play stays off until an update reports Ready; Check also switches it off again at
            // every start.
            play.IsEnabled = false;
            play.Click += delegate { Play(); };
            check.Click += delegate { Check(); };
            // The first check runs as soon as the window is shown, without a click.
            Loaded += delegate { Check(); };
            // Cancelling here stops any fetch or download still running after the window is gone.
            Closed += delegate { closing.Cancel(); };
        }

        private static void Place(Canvas canvas, UIElement element, double x, double y)
        {
            // A Canvas positions children only through these attached properties; without them an
            // element sits at (0, 0).
            Canvas.SetLeft(element, x);
            Canvas.SetTop(element, y);
            canvas.Children.Add(element);
        }

        /// <summary>
        /// The face takes the button's Background through a template binding: a brush set in the
        /// template itself would be frozen with it, and SetMotion could no longer move it.
        /// </summary>
        private static Button PaintedButton(string text, Brush background, double w, double h, double radius, double fontSize)
        {
            FrameworkElementFactory face = new FrameworkElementFactory(typeof(Border));
            face.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            face.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            face.AppendChild(content);
            ControlTemplate template = new ControlTemplate(typeof(Button)) { VisualTree = face };
            // Because this template replaces the button's default look, a disabled button is shown
            // only by this drop in opacity.
            Trigger disabled = new Trigger { Property = IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(OpacityProperty, 0.45));
            template.Triggers.Add(disabled);
            // Focusable is off, so clicking a button does not take keyboard focus.
            return new Button { Content = text, Background = background, Width = w, Height = h, FontSize = fontSize, FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand, Focusable = false, Template = template };
        }

        /// <summary>
        /// The fill is as wide as the done part; the brush spans the whole track, so the colour at
        /// each point stays where it is as the bar grows.
        /// </summary>
        private static Rectangle Bar()
        {
            // HorizontalAlignment.Left keeps the narrower fill anchored at the track's left end;
            // with the default stretch, a fixed-width child of a Border would be centred.
            return new Rectangle { Width = 0, Height = 8, RadiusX = 4, RadiusY = 4, Fill = SitePaint.Progress(BarWidth, 8), HorizontalAlignment = HorizontalAlignment.Left };
        }

        private static Border Track(Rectangle bar)
        {
            // The track is a translucent dark groove with the same size and corner radius as a
            // full bar, so the fill grows over it.
            return new Border { Width = BarWidth, Height = 8, CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(Color.FromArgb(90, 0, 0, 0)), Child = bar };
        }

        /// <summary>
        /// Runs the fetch and the update side by side; "Проверить" stays disabled until both end.
        /// </summary>
        private async void Check()
        {
            // Disabling the button first keeps a second check from starting while this one runs.
            check.IsEnabled = false;
            // Play goes off until the new update says it is ready, so an earlier ready result
            // cannot start the game in the middle of an update.
            SetReady(false);
            // Messages from the previous check are cleared here, because Fail only ever appends.
            message.Text = "";
            CancellationToken token = closing.Token;
            // Both tasks catch every exception themselves, so this await does not throw and the
            // button comes back on once both have ended.
            await Task.WhenAll(ShowOnline(token), Update(token));
            check.IsEnabled = true;
        }

        private async Task ShowOnline(CancellationToken token)
        {
            IDictionary<string, int> result = null;
            try
            {
                result = await new OnlineStatusService().FetchAsync(token);
            }
            catch (Exception e)
            {
                // On failure the result stays null, and every row below falls back to "—".
                Fail(e);
            }
            foreach (KeyValuePair<string, TextBlock> server in online)
            {
                int count;
                // Rows missing from the result also show "—", so a count from an earlier check
                // never stays on screen.
                server.Value.Text = result != null && result.TryGetValue(server.Key, out count) ? count.ToString() : "—";
            }
        }

        private async Task Update(CancellationToken token)
        {
            UpdateResult result = null;
            try
            {
                // Progress is created here, on the window's thread, so Show runs there too.
                result = await new UpdateEngine(folder).UpdateAsync(new Progress<UpdateProgress>(Show), token);
            }
            catch (Exception e)
            {
                // A failed or cancelled update leaves the result null, which SetReady below treats
                // as not ready.
                Fail(e);
            }
            SetReady(result != null && result.Ready);
        }

        private void Show(UpdateProgress progress)
        {
            phase.Text = progress.Phase;
            // A null path clears the line instead of leaving the previous file's name.
            path.Text = progress.Path ?? "";
            // Fill width is the fraction times BarWidth: a FileFraction of 0.5 gives 307.5 pixels.
            fileBar.Width = BarWidth * progress.FileFraction;
            totalBar.Width = BarWidth * progress.TotalFraction;
            counts.Text = "Файлы: " + progress.FilesDone + " из " + progress.TotalFiles
                + "   Данные: " + Megabytes(progress.BytesDone) + " из " + Megabytes(progress.BytesTotal) + " МБ";
        }

        private static string Megabytes(long bytes)
        {
            // Divides by 1 048 576 bytes per megabyte and keeps one decimal in the current
            // culture's format, so 1 572 864 bytes gives 1.5.
            return (bytes / 1048576.0).ToString("0.0");
        }

        private void Fail(Exception e)
        {
            // Appends instead of replacing, so when the fetch and the update both fail in one
            // check, both messages show, one per line.
            message.Text = message.Text.Length == 0 ? e.Message : message.Text + "\n" + e.Message;
        }

        private void SetReady(bool ready)
        {
            // The play button's face is painted with this brush through the template binding, so
            // what SetMotion does to it shows directly on the button.
            play.IsEnabled = ready;
            SitePaint.SetMotion(play.Background, ready);
        }

        /// <summary>
        /// Starts system\l2.exe with the launcher's own arguments, then closes the launcher.
        /// </summary>
        private void Play()
        {
            // The game runs with system as its working directory, so paths it opens relatively
            // resolve inside that folder.
            string system = System.IO.Path.Combine(folder, "system");
            try
            {
                // Each argument is quoted again before the arguments are joined with spaces, so an
                // argument containing spaces or quotes reaches the game as one argument.
                Process.Start(new ProcessStartInfo(System.IO.Path.Combine(system, "l2.exe"), string.Join(" ", Array.ConvertAll(args, Quote)))
                {
                    // UseShellExecute is off, so the executable is started directly rather than
                    // through the shell.
                    WorkingDirectory = system,
                    UseShellExecute = false
                });
                // The launcher closes only after Start has returned; if Start throws, the window
                // stays open and shows the error.
                Close();
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        /// <summary>
        /// Quotes one argument the way the Windows command line splits it back: backslashes before a
        /// quote or the closing quote are doubled.
        /// </summary>
        private static string Quote(string arg)
        {
            // Empty arguments are quoted too, since an empty unquoted argument would vanish from
            // the command line; an argument with no space, tab or quote passes unchanged, so
            // C:\dir\ stays as it is.
            if (arg.Length != 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
            // The inner replace doubles each run of backslashes before a quote and escapes the
            // quote, turning a\"b into a\\\"b; the outer replace doubles trailing backslashes so
            // they cannot escape the closing quote, turning C:\my dir\ into "C:\my dir\\".
            return "\"" + Regex.Replace(Regex.Replace(arg, "(\\\\*)\"", "$1$1\\\""), "(\\\\+)$", "$1$1") + "\"";
        }
    }
}
