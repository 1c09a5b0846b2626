/*
 * Loads a scene image from disk, shows it at its pixel size under a transparent canvas, and runs a
 * two-step flow against FaceSwitchService. Inspect asks for face boxes, a click on the canvas
 * picks one, and Apply sends that face with the chosen role number and gets back a new image path
 * that replaces current. The busy flag guards both async steps, and State recomputes the enabled
 * buttons after every change. One linked token source, cancelled by the stop button or by closing
 * while busy, is shared by both service calls. Result is set only when a correction succeeded and
 * the user accepts it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Desktop;

public sealed class FaceImageWindow : Window
{
    private readonly ProjectDocument project;
    private readonly Segment row;
    private readonly FaceSwitchService service;
    private readonly string backend;
    private readonly string provider;
    /// <summary>
    /// Per-window folder under the project's "work" directory, made unique by a GUID; both service
    /// calls get the same folder.
    /// </summary>
    private readonly string work;
    /// <summary>
    /// Linked to the caller's token, so cancelling either one stops a running call. Once cancelled,
    /// State keeps detect and apply disabled for the rest of the window's life.
    /// </summary>
    private readonly CancellationTokenSource cancel;
    private readonly Image picture = new() { Stretch = Stretch.Fill };
    private readonly Canvas overlay = new() { Background = Brushes.Transparent };
    /// <summary>
    /// Sized to the bitmap's pixel dimensions, so overlay coordinates equal image pixel
    /// coordinates. The Viewbox scales picture and overlay together, so face boxes and mouse
    /// positions share one space.
    /// </summary>
    private readonly Grid pixels = new();
    private readonly ComboBox role = new() { Width = 110, Margin = new Thickness(6) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
    private readonly Button detect = new() { Content = "Gesichter erkennen", Margin = new Thickness(5) };
    private readonly Button apply = new() { Content = "Gesicht korrigieren", Margin = new Thickness(5) };
    private readonly Button use = new() { Content = "Als Entwurf verwenden", Margin = new Thickness(5) };
    private readonly Button stop = new() { Content = "Abbrechen", Margin = new Thickness(5) };
    private FaceInspection? inspection;
    private FaceChoice? selected;
    private bool busy;
    /// <summary>
    /// Starts as the input image and is replaced by each successful Apply, so a second correction
    /// works on the already corrected image.
    /// </summary>
    private string current;
    private bool corrected;

    /// <summary>
    /// Stays unset unless the use button is clicked after a successful correction; it then holds
    /// the last corrected image path.
    /// </summary>
    public string Result { get; private set; }

    public FaceImageWindow(ProjectDocument project, Segment row, string image, FaceSwitchService service, CancellationToken token)
    {
        this.project = project;
        this.row = row;
        this.service = service;
        current = image;
        // Read once from project data with fallbacks, so changes made while the window is open are
        // not seen.
        backend = JsonValues.Text(project.Data, "csharp_faceswitch_backend", FaceSwitchService.DefaultBackend);
        provider = JsonValues.Text(project.Data, "csharp_faceswitch_provider", "cuda");
        work = System.IO.Path.Combine(project.WorkDirectory("work"), "face_image_" + Guid.NewGuid().ToString("N"));
        cancel = CancellationTokenSource.CreateLinkedTokenSource(token);

        Title = "Gesicht im Szenenbild korrigieren";
        Width = Math.Min(1100, SystemParameters.WorkArea.Width * 0.96);
        Height = Math.Min(800, SystemParameters.WorkArea.Height * 0.92);
        MinWidth = Math.Min(700, Width);
        MinHeight = Math.Min(500, Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new();
        Content = root;
        StackPanel footer = new();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        footer.Children.Add(new ScrollViewer { Content = status, MaxHeight = 140, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        WrapPanel bar = new();
        footer.Children.Add(bar);
        bar.Children.Add(new TextBlock { Text = "Rollenidentität:", VerticalAlignment = VerticalAlignment.Center });
        bar.Children.Add(role);
        // Only role numbers whose asset file exists are offered: 1 checks "hero", 2 checks
        // "hero2". With neither file present no item is an int, so Apply stays disabled.
        foreach (int i in new[] { 1, 2 }.Where(a => File.Exists(project.Asset(a == 1 ? "hero" : "hero2"))))
        {
            role.Items.Add(i);
        }
        // Preselects the row's first cast entry. If that entry is not offered, SelectedIndex is -1
        // and the first offered role is used instead.
        role.SelectedItem = row.Cast.FirstOrDefault();
        if (role.SelectedIndex < 0)
        {
            role.SelectedIndex = 0;
        }
        foreach (Button button in new[] { detect, apply, use, stop })
        {
            bar.Children.Add(button);
        }
        root.Children.Add(new TextBlock
        {
            Text = "1. Gesichter erkennen.  2. Zielgesicht im Bild anklicken.  3. Figur w\u00e4hlen und korrigieren.\n"
                + "Ein kleiner Rand um das Zielgesicht wird f\u00fcr \u00dcberg\u00e4nge mitbearbeitet. Das Ergebnis wird erst nach Ihrer Pr\u00fcfung als Entwurf verwendet. Das Original bleibt erhalten.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8)
        });
        // Children[^1] is the instruction text just added. The Viewbox, added last, fills the
        // remaining space.
        DockPanel.SetDock(root.Children[^1], Dock.Top);
        pixels.Children.Add(picture);
        pixels.Children.Add(overlay);
        root.Children.Add(new Viewbox { Stretch = Stretch.Uniform, Child = pixels, Margin = new Thickness(5) });

        detect.Click += async (_, _) => await Inspect();
        apply.Click += async (_, _) => await Apply();
        // Clicks before any correction are ignored. Setting DialogResult closes a window shown
        // with ShowDialog.
        use.Click += (_, _) =>
        {
            if (corrected)
            {
                Result = current;
                DialogResult = true;
            }
        };
        // While an operation runs, this button cancels it instead of closing the window.
        stop.Click += (_, _) =>
        {
            if (busy)
            {
                cancel.Cancel();
            }
            else
            {
                Close();
            }
        };
        overlay.MouseLeftButtonDown += Select;
        Closing += OnClosing;
        // Disposed only after closing. OnClosing blocks closing while busy, so a running call
        // keeps a live token source.
        Closed += (_, _) => cancel.Dispose();
        LoadImage();
        State();
    }

    private void LoadImage()
    {
        using FileStream stream = File.OpenRead(current);
        BitmapImage bitmap = new();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        picture.Source = bitmap;
        // Uses PixelWidth rather than DIP size: a 1920x1080 image gives a 1920x1080 grid at any
        // DPI.
        pixels.Width = bitmap.PixelWidth;
        pixels.Height = bitmap.PixelHeight;
        overlay.Width = bitmap.PixelWidth;
        overlay.Height = bitmap.PixelHeight;
    }

    private void State()
    {
        detect.IsEnabled = !busy && !cancel.IsCancellationRequested;
        apply.IsEnabled = !busy && !cancel.IsCancellationRequested && selected != null && role.SelectedItem is int;
        use.IsEnabled = !busy && corrected;
        role.IsEnabled = !busy;
        stop.Content = busy ? "Vorgang abbrechen" : "Schließen";
    }

    private async Task Inspect()
    {
        if (busy)
        {
            return;
        }
        busy = true;
        State();
        status.Text = "Gesichter erkennen …";
        try
        {
            inspection = await service.InspectImageAsync(current, backend, provider, work, new Progress<string>(s => status.Text = s), cancel.Token);
            // A single face is selected automatically. With several faces, the user must click
            // one.
            selected = inspection.Faces.Count == 1 ? inspection.Faces[0] : null;
            Draw();
            status.Text = inspection.Faces.Count == 0
                ? "Kein Gesicht erkannt."
                : "Zielgesicht anklicken (gelber Rahmen). Dann Figur wählen und korrigieren.";
        }
        catch (Exception ex)
        {
            // On failure the old inspection and selection are dropped, so Apply cannot use stale
            // faces.
            status.Text = ex.Message;
            inspection = null;
            selected = null;
            Draw();
        }
        finally
        {
            busy = false;
            State();
        }
    }

    private void Select(object sender, MouseButtonEventArgs e)
    {
        if (busy || inspection == null)
        {
            return;
        }
        Point point = e.GetPosition(overlay);
        // Edges count as hits. A click inside two overlapping boxes, or outside every box, clears
        // the selection.
        FaceChoice[] hits = inspection.Faces.Where(f => point.X >= f.X && point.X <= f.X + f.Width && point.Y >= f.Y && point.Y <= f.Y + f.Height).ToArray();
        selected = hits.Length == 1 ? hits[0] : null;
        Draw();
        State();
    }

    private void Draw()
    {
        // The overlay is rebuilt from scratch on every call, so an empty or null inspection leaves
        // it blank.
        overlay.Children.Clear();
        if (inspection == null)
        {
            return;
        }
        foreach (FaceChoice face in inspection.Faces)
        {
            Rectangle box = new()
            {
                Width = face.Width,
                Height = face.Height,
                Stroke = face == selected ? Brushes.Gold : Brushes.DeepSkyBlue,
                StrokeThickness = Math.Max(2, pixels.Width / 400),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(box, face.X);
            Canvas.SetTop(box, face.Y);
            overlay.Children.Add(box);
            TextBlock label = new()
            {
                Text = (face.Index + 1).ToString(), Foreground = Brushes.White, Background = Brushes.Black,
                FontSize = Math.Max(14, pixels.Width / 65), IsHitTestVisible = false
            };
            Canvas.SetLeft(label, face.X);
            Canvas.SetTop(label, face.Y);
            overlay.Children.Add(label);
        }
    }

    private async Task Apply()
    {
        if (busy || inspection == null || selected == null || role.SelectedItem is not int identity)
        {
            return;
        }
        busy = true;
        State();
        status.Text = "Gesicht korrigieren …";
        try
        {
            // The returned path becomes the new current image, which LoadImage then shows.
            current = await service.ProcessImageAsync(project, row, current, identity, inspection, selected, backend, provider, work, new Progress<string>(s => status.Text = s), cancel.Token);
            corrected = true;
            // Face positions belonged to the replaced image, so a further face needs a new
            // detection.
            inspection = null;
            selected = null;
            LoadImage();
            Draw();
            status.Text = "Korrektur erstellt. Ergebnis prüfen und als Entwurf verwenden. Für eine zweite Figur erneut Gesichter erkennen.";
        }
        catch (Exception ex)
        {
            // On failure, current, inspection and selection stay as they were, so the user can
            // retry at once.
            status.Text = ex.Message;
        }
        finally
        {
            busy = false;
            State();
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Closing during an operation is refused and the operation is cancelled. After the call
        // finishes and busy is reset, the user must close again.
        if (busy)
        {
            e.Cancel = true;
            cancel.Cancel();
            status.Text = "Abbruch läuft; bitte warten …";
        }
    }
}
