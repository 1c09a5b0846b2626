/*
 * Lets the user compose one picture on a canvas of exactly the requested width and height, which
 * the Viewbox only scales for display. Each PNG layer is an Image child of the canvas, paired with
 * a Layer entry in the list box, and both collections keep the same back-to-front order. Dragging
 * uses mouse capture on the canvas, and the slider shows the selected layer's height as a
 * percentage of the canvas height. Accepting is possible only after a background has been chosen;
 * BuildImage then redraws everything into a bitmap, stores it in Result and closes the dialog.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
namespace DravaFen.Desktop;
internal sealed class StartImageCompositionWindow : Window
{
 /// <summary>
 /// loadingSize is true while ShowSize sets the slider from code, so choosing a layer does not
 /// resize it. dragging is non-null only from a mouse press on a layer until the canvas loses
 /// capture.
 /// </summary>
 private readonly Canvas canvas; private readonly Image background; private readonly ListBox layers; private readonly Slider size;private readonly TextBlock sizeLabel; private readonly Button accept; private Point dragOffset; private Layer? dragging; private bool loadingSize;
 internal BitmapSource? Result { get; private set; }
 internal StartImageCompositionWindow(int width,int height)
 {
  layers=new ListBox{DisplayMemberPath="Name",MinHeight=120};size=new Slider{Minimum=1,Maximum=150,IsEnabled=false};sizeLabel=new TextBlock();accept=new Button{Content="Als Startbild übernehmen",IsEnabled=false};
  Title="Startbild zusammensetzen";Width=1050;Height=720;MinWidth=640;MinHeight=430;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  canvas=new Canvas{Width=width,Height=height,ClipToBounds=true,Background=Brushes.Black};
  background=new Image{Width=width,Height=height,Stretch=Stretch.UniformToFill};canvas.Children.Add(background);
  var panel=new StackPanel{Width=230,Margin=new Thickness(10)};
  panel.Children.Add(CreateButton("Hintergrund wählen …",ChooseBackground));panel.Children.Add(CreateButton("PNG-Ebene hinzufügen …",AddLayer));
  panel.Children.Add(new TextBlock{Text="Freigestellte PNGs für Figuren und Vordergrund laden. Ebenen im Bild ziehen. Die Liste zeigt die Reihenfolge von hinten nach vorn.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(4,8,4,8)});
  panel.Children.Add(layers);panel.Children.Add(sizeLabel);panel.Children.Add(size);
  panel.Children.Add(CreateButton("Nach vorn holen",BringToFront));panel.Children.Add(CreateButton("Ebene entfernen",RemoveLayer));panel.Children.Add(accept);
  var cancel=CreateButton("Abbrechen",()=>DialogResult=false);cancel.IsCancel=true;panel.Children.Add(cancel);
  var root=new DockPanel();var scroll=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};DockPanel.SetDock(scroll,Dock.Left);root.Children.Add(scroll);
  root.Children.Add(new Viewbox{Child=canvas,Margin=new Thickness(10),Stretch=Stretch.Uniform});Content=root;
  // The slider value is a percentage of the canvas height: on a 1080-high canvas, 50 gives a
  // height of 540, and the width follows the image's aspect ratio.
  layers.SelectionChanged+=(_,_)=>ShowSize();size.ValueChanged+=(_,_)=>{if(!loadingSize&&layers.SelectedItem is Layer l)Resize(l.Image,canvas.Height*size.Value/100);UpdateSizeLabel();};
  // Positions are read in canvas coordinates, so the Viewbox scaling does not distort them;
  // subtracting dragOffset keeps the grabbed point under the cursor.
  canvas.MouseMove+=(_,e)=>{if(dragging!=null && e.LeftButton==MouseButtonState.Pressed){var p=e.GetPosition(canvas);Canvas.SetLeft(dragging.Image,p.X-dragOffset.X);Canvas.SetTop(dragging.Image,p.Y-dragOffset.Y);}};
  // Releasing capture raises LostMouseCapture, which ends the drag; capture lost in any other way
  // ends it too.
  canvas.MouseLeftButtonUp+=(_,_)=>canvas.ReleaseMouseCapture();canvas.LostMouseCapture+=(_,_)=>dragging=null;
  accept.Click+=(_,_)=>WithErrorMessage(BuildImage);ShowSize();
 }
 private sealed class Layer{public Layer(string name,Image image){Name=name;Image=image;}public string Name{get;}public Image Image{get;}}
 private Button CreateButton(string title,Action action){var button=new Button{Content=title};button.Click+=(_,_)=>WithErrorMessage(action);return button;}
 /// <summary>
 /// Every button goes through here, so a failed load or render shows the exception message and
 /// leaves the dialog open.
 /// </summary>
 private void WithErrorMessage(Action action){try{action();}catch(Exception ex){MessageBox.Show(this,ex.Message,Title,MessageBoxButton.OK,MessageBoxImage.Error);}}
 private string? Pick(string title,string filter){var d=new OpenFileDialog{Title=title,Filter=filter,CheckFileExists=true};return d.ShowDialog(this)==true?d.FileName:null;}
 /// <summary>
 /// OnLoad decodes the whole image before the stream is disposed, so the file is not read again
 /// later.
 /// </summary>
 private static BitmapSource Load(string path){using var stream=File.OpenRead(path);return BitmapFrame.Create(stream,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);}
 private void ChooseBackground(){var path=Pick("Hintergrund wählen","Bilder|*.png;*.jpg;*.jpeg;*.bmp");if(path is null)return;background.Source=Load(path);accept.IsEnabled=true;}
 /// <summary>
 /// A new layer starts at 45 % of the canvas height and centred: on a 1920×1080 canvas, a 1000×500
 /// PNG becomes 972×486 at left 474, top 297.
 /// </summary>
 private void AddLayer(){var path=Pick("PNG-Ebene wählen","PNG-Bild|*.png");if(path is null)return;var image=new Image{Source=Load(path)};Resize(image,canvas.Height*.45);Canvas.SetLeft(image,(canvas.Width-image.Width)/2);Canvas.SetTop(image,(canvas.Height-image.Height)/2);
  // Capturing on the canvas keeps MouseMove events arriving while the cursor leaves the image.
  var layer=new Layer(System.IO.Path.GetFileName(path),image);image.MouseLeftButtonDown+=(_,e)=>{layers.SelectedItem=layer;dragging=layer;dragOffset=e.GetPosition(image);canvas.CaptureMouse();e.Handled=true;};
  canvas.Children.Add(image);layers.Items.Add(layer);layers.SelectedItem=layer;}
 /// <summary>
 /// The width is derived from the source's pixel aspect ratio, so height alone decides the size.
 /// </summary>
 private static void Resize(Image image,double height){var source=(BitmapSource)image.Source;image.Height=height;image.Width=height*source.PixelWidth/source.PixelHeight;}
 private void ShowSize(){loadingSize=true;var layer=layers.SelectedItem as Layer;size.IsEnabled=layer!=null;size.Value=layer==null?size.Minimum:100*layer.Image.Height/canvas.Height;loadingSize=false;UpdateSizeLabel();}
 private void UpdateSizeLabel()=> sizeLabel.Text=layers.SelectedItem is Layer ? $"Ebenenhöhe: {size.Value:0.#} % der Bildhöhe":"Ebene auswählen";
 /// <summary>
 /// Re-adding moves the image to the end of the canvas children, so it draws on top. Moving the
 /// list entry keeps BuildImage's order the same, and the reselect restores the selection the
 /// removal cleared.
 /// </summary>
 private void BringToFront(){if(layers.SelectedItem is not Layer layer)return;canvas.Children.Remove(layer.Image);canvas.Children.Add(layer.Image);layers.Items.Remove(layer);layers.Items.Add(layer);layers.SelectedItem=layer;}
 private void RemoveLayer(){if(layers.SelectedItem is not Layer layer)return;canvas.Children.Remove(layer.Image);layers.Items.Remove(layer);}
 private void BuildImage()
 {
  // At 96 DPI one canvas unit is one pixel, so the output is exactly width×height.
  var target=new RenderTargetBitmap((int)canvas.Width,(int)canvas.Height,96,96,PixelFormats.Pbgra32);var visual=new DrawingVisual();
  using(var drawing=visual.RenderOpen()){var rect=new Rect(0,0,canvas.Width,canvas.Height);drawing.PushClip(new RectangleGeometry(rect));drawing.DrawRectangle(Brushes.Black,null,rect);
   // Using the larger scale factor reproduces UniformToFill: for a 1920×1080 canvas and a
   // 1000×1000 background, the ratio is 1.92, giving 1920×1920 at top −420, with the clip cutting
   // off the overflow.
   if(background.Source is BitmapSource bg){var ratio=Math.Max(canvas.Width/bg.PixelWidth,canvas.Height/bg.PixelHeight);var w=bg.PixelWidth*ratio;var h=bg.PixelHeight*ratio;drawing.DrawImage(bg,new Rect((canvas.Width-w)/2,(canvas.Height-h)/2,w,h));}
   foreach(Layer item in layers.Items)drawing.DrawImage(item.Image.Source,new Rect(Canvas.GetLeft(item.Image),Canvas.GetTop(item.Image),item.Image.Width,item.Image.Height));
   drawing.Pop();}
  // Setting DialogResult closes the window, and the caller then reads Result.
  target.Render(visual);Result=target;DialogResult=true;
 }
}
