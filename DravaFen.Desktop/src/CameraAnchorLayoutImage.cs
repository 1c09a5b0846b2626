/*
 * Reframes a photo so a subject box, given as 0..1 fractions of the image, is enlarged by a scale
 * and centred in a frame the size of the source. Compose and PlaceMotif draw only the cropped
 * subject, over a dark fill or a supplied background, while ComposeFull and FinishFull scale the
 * whole photo. BackgroundGuide fills the area around the subject by interpolating its border
 * pixels. RestoreBackground and FinishFull then blend a generated completion image back in with
 * ramped edges. Every returned bitmap is frozen, and SavePng writes one to disk.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DravaFen.Desktop;

/// <summary>前景の元画像は変更せず、CameraAnchor の指示どおり背景だけを再構成する。</summary>
internal static class CameraAnchorLayoutImage {
    public static BitmapSource Compose(BitmapSource source, Rect box, double scale) {
        scale = Domain.CameraAnchorLayout.ClampScale(box.Width, box.Height, scale);
        int w = source.PixelWidth, h = source.PixelHeight;
        var crop = new CroppedBitmap(source, CropRect(source, box));
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        // The target is the box's pixel size times the scale, e.g. box width 0.25 of 1000 px at
        // scale 2 gives 500 px.
        double targetW = box.Width * w * scale;
        double targetH = box.Height * h * scale;
        // The crop is rounded outward to whole pixels, so the smaller ratio is used to keep its
        // aspect ratio inside the target.
        double fit = Math.Min(targetW / crop.PixelWidth, targetH / crop.PixelHeight);
        targetW = crop.PixelWidth * fit;
        targetH = crop.PixelHeight * fit;
        using (var ctx = visual.RenderOpen()) {
            // Uncovered frame area stays this dark fill.
            ctx.DrawRectangle(new SolidColorBrush(Color.FromRgb(35, 40, 47)), null,
                new Rect(0, 0, w, h));
            ctx.DrawImage(crop, new Rect((w - targetW) / 2, (h - targetH) / 2, targetW, targetH));
        }
        var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
    /// <summary>
    /// Converts the fractional box to pixels, flooring the near edges and ceiling the far ones so
    /// partial pixels are kept. For example, Left 0.1 of 1000 px gives 100. Clamping keeps the
    /// rectangle inside the image and at least 1 px wide and high, even for an empty or off-image
    /// box.
    /// </summary>
    private static Int32Rect CropRect(BitmapSource source, Rect box) {
        int w = source.PixelWidth, h = source.PixelHeight;
        int left   = Math.Clamp((int)Math.Floor(box.Left   * w), 0, w - 1);
        int top    = Math.Clamp((int)Math.Floor(box.Top    * h), 0, h - 1);
        int right  = Math.Clamp((int)Math.Ceiling(box.Right  * w), left + 1, w);
        int bottom = Math.Clamp((int)Math.Ceiling(box.Bottom * h), top  + 1, h);
        return new(left, top, right - left, bottom - top);
    }
    private static Color AverageAround(BitmapSource source, Int32Rect rect) {
        source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int w = source.PixelWidth, h = source.PixelHeight;
        int stride = checked(w * 4);
        var px = new byte[checked(stride * h)];
        source.CopyPixels(px, stride, 0);
        long b = 0,g = 0,r = 0,a = 0,n = 0;
        void Add(int x,int y){ if(x<0||x>=w||y<0||y>=h)return;int i=y*stride+x*4;b+=px[i];g+=px[i+1];r+=px[i+2];a+=px[i+3];n++; }
        for(int x=rect.X-1;x<=rect.X+rect.Width;x++){Add(x,rect.Y-1);Add(x,rect.Y+rect.Height);}
        for(int y=rect.Y;y<rect.Y+rect.Height;y++){Add(rect.X-1,y);Add(rect.X+rect.Width,y);}
        return n==0?Color.FromRgb(35,40,47):Color.FromArgb((byte)(a/n),(byte)(r/n),(byte)(g/n),(byte)(b/n));
    }
    public static BitmapSource ComposeSchema(BitmapSource schema,double width,double height,double wantedWidth,double wantedHeight){
        // Width and height are capped at 1 before computing the zoom. The schema is drawn centred
        // at that zoom, e.g. zoom 0.5 on 1000 px starts at 250 with width 500, and the clip keeps
        // a zoom above 1 inside the frame.
        double zoom=Domain.CameraAnchorLayout.Fit(Math.Min(1,width),Math.Min(1,height),wantedWidth,wantedHeight);
        int w=schema.PixelWidth,h=schema.PixelHeight;var visual=new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual,BitmapScalingMode.HighQuality);
        using(var ctx=visual.RenderOpen()){ctx.PushClip(new RectangleGeometry(new Rect(0,0,w,h)));
            ctx.DrawRectangle(new SolidColorBrush(Color.FromRgb(25,34,45)),null,new Rect(0,0,w,h));
            ctx.DrawImage(schema,new Rect((1-zoom)*w/2,(1-zoom)*h/2,w*zoom,h*zoom));ctx.Pop();}
        var bitmap=new RenderTargetBitmap(w,h,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);bitmap.Freeze();return bitmap;
    }
    /// <summary>
    /// Scales the whole source and shifts it so the box centre lands on the frame centre. For
    /// example, w=1000, box centre 0.3 and scale 2 give X = 500 − 600 = −100 and width 2000, so the
    /// centre sits at −100 + 600 = 500.
    /// </summary>
    private static Rect FullFrameRect(BitmapSource source,Rect box,double scale){
        scale=Domain.CameraAnchorLayout.ClampScale(box.Width,box.Height,scale);
        int w=source.PixelWidth,h=source.PixelHeight;
        return new Rect(w/2d-(box.X+box.Width/2)*w*scale,h/2d-(box.Y+box.Height/2)*h*scale,
                        w*scale,h*scale);
    }
    public static BitmapSource ComposeFull(BitmapSource source,Rect box,double scale){
        int w=source.PixelWidth,h=source.PixelHeight;var photo=FullFrameRect(source,box,scale);
        var visual=new DrawingVisual();RenderOptions.SetBitmapScalingMode(visual,BitmapScalingMode.HighQuality);
        using(var ctx=visual.RenderOpen()){
            ctx.DrawRectangle(new SolidColorBrush(Color.FromRgb(35,40,47)),null,new Rect(0,0,w,h));
            ctx.DrawImage(source,photo);}
        var bitmap=new RenderTargetBitmap(w,h,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);bitmap.Freeze();return bitmap;
    }
    /// <summary>
    /// Edge ramps from 0 at a photo edge to 1 at the feather distance, and a zero feather means no
    /// fade on that side.
    /// </summary>
    public static BitmapSource FinishFull(BitmapSource source,BitmapSource completion,Rect box,double scale){
        double Edge(double distance,double feather)=>feather<=0?1:Math.Clamp(distance/feather,0,1);
        int w=source.PixelWidth,h=source.PixelHeight;
        var photo=FullFrameRect(source,box,scale);
        // The subject box mapped into the scaled photo, used only to limit how wide the edge fades
        // may be.
        var motif=new Rect(photo.X+box.X*photo.Width,photo.Y+box.Y*photo.Height,
                           box.Width*photo.Width,box.Height*photo.Height);
        var sourceVisual=new DrawingVisual();RenderOptions.SetBitmapScalingMode(sourceVisual,BitmapScalingMode.HighQuality);
        using(var ctx=sourceVisual.RenderOpen())ctx.DrawImage(source,photo);
        var sourcePixels=new RenderTargetBitmap(w,h,96,96,PixelFormats.Pbgra32);sourcePixels.Render(sourceVisual);
        var completionVisual=new DrawingVisual();
        using(var ctx=completionVisual.RenderOpen())ctx.DrawImage(completion,new Rect(0,0,w,h));
        var completionPixels=new RenderTargetBitmap(w,h,96,96,PixelFormats.Pbgra32);completionPixels.Render(completionVisual);
        // Both renders are Pbgra32 at the same size, so one stride and one index address matching
        // pixels in both buffers.
        int stride=checked(w*4);var sp=new byte[checked(stride*h)];var cp=new byte[sp.Length];
        sourcePixels.CopyPixels(sp,stride,0);completionPixels.CopyPixels(cp,stride,0);
        // Each side fades over at most 12 px, and never over more than the gap between the photo
        // edge and the subject edge.
        double maxLeft=Math.Min(12,Math.Max(0,motif.Left-photo.Left));
        double maxRight=Math.Min(12,Math.Max(0,photo.Right-motif.Right));
        double maxTop=Math.Min(12,Math.Max(0,motif.Top-photo.Top));
        double maxBottom=Math.Min(12,Math.Max(0,photo.Bottom-motif.Bottom));
        for(int y=0;y<h;y++)for(int x=0;x<w;x++){
            double px=x+.5,py=y+.5;
            // Pixel centres outside the scaled photo keep the completion unchanged.
            if(px<photo.Left||px>=photo.Right||py<photo.Top||py>=photo.Bottom)continue;
            double mask=Math.Min(Math.Min(Edge(px-photo.Left,maxLeft),Edge(photo.Right-px,maxRight)),
                                 Math.Min(Edge(py-photo.Top,maxTop),Edge(photo.Bottom-py,maxBottom)));
            int i=y*stride+x*4;double a=(sp[i+3]/255.0)*mask;
            // Premultiplied source-over: colour is already premultiplied, so scaling it by mask
            // matches the effective alpha a = source alpha × mask.
            for(int c=0;c<3;c++)cp[i+c]=(byte)Math.Clamp(Math.Round(sp[i+c]*mask+cp[i+c]*(1-a)),0,255);
            cp[i+3]=(byte)Math.Clamp(Math.Round(255*a+cp[i+3]*(1-a)),0,255);
        }
        var output=BitmapSource.Create(w,h,96,96,PixelFormats.Pbgra32,null,cp,stride);
        output.Freeze();return output;
    }

    private static Int32Rect EraseRect(BitmapSource source,Rect box){
        // The erased area is the subject crop grown by a margin of 2.5% of the shorter side, at
        // least 2 px. For 1920×1080 this is ceil(27) = 27 px, trimmed at the image border.
        var crop=CropRect(source,box);int margin=Math.Max(2,(int)Math.Ceiling(Math.Min(source.PixelWidth,source.PixelHeight)*.025));
        int left=Math.Max(0,crop.X-margin),top=Math.Max(0,crop.Y-margin);
        int right=Math.Min(source.PixelWidth,crop.X+crop.Width+margin),bottom=Math.Min(source.PixelHeight,crop.Y+crop.Height+margin);
        return new Int32Rect(left,top,right-left,bottom-top);
    }
    private static byte[] Pixels(BitmapSource source){
        var converted=new FormatConvertedBitmap(source,PixelFormats.Bgra32,null,0);
        // Rows are tightly packed Bgra32 with straight alpha, so pixel (x,y) starts at (y*w+x)*4.
        // Checked arithmetic throws on overflow instead of sizing a wrong buffer.
        int stride=checked(source.PixelWidth*4);var data=new byte[checked(stride*source.PixelHeight)];
        converted.CopyPixels(data,stride,0);return data;
    }
    private static BitmapSource FromPixels(byte[] data,int w,int h){
        var result=BitmapSource.Create(w,h,96,96,PixelFormats.Bgra32,null,data,checked(w*4));
        result.Freeze();return result;
    }
    public static BitmapSource BackgroundGuide(BitmapSource source,Rect box){
        int w=source.PixelWidth,h=source.PixelHeight;var hole=EraseRect(source,box);
        var original=Pixels(source);var guide=(byte[])original.Clone();
        int right=hole.X+hole.Width,bottom=hole.Y+hole.Height;
        // Interpolation needs at least one row or column of original pixels outside the hole.
        if(hole.X==0&&right==w&&hole.Y==0&&bottom==h)
            throw new InvalidOperationException("Für die Hintergrundrekonstruktion muss etwas Umgebung außerhalb des Motivrahmens sichtbar bleiben.");
        for(int y=hole.Y;y<bottom;y++)for(int x=hole.X;x<right;x++){
            bool horizontalGap=hole.X>0&&right<w;bool verticalGap=hole.Y>0&&bottom<h;
            int start,end;double distance;
            // Interpolates across columns when pixels exist left and right. It also does so when
            // only one side column exists and no row pair is available. With one side only, start
            // and end are the same pixel, so that column is copied across.
            if(horizontalGap||(!verticalGap&&(hole.X>0||right<w))){
                start=(y*w+(hole.X>0?hole.X-1:right))*4;end=(y*w+(right<w?right:hole.X-1))*4;
                // Weights never reach 0 or 1 inside the hole, e.g. a 3 px wide hole gives 0.25,
                // 0.5 and 0.75.
                distance=(x-hole.X+1.0)/(hole.Width+1.0);
            }else{
                // The throw above guarantees a row above or below exists when this branch runs.
                start=((hole.Y>0?hole.Y-1:bottom)*w+x)*4;end=((bottom<h?bottom:hole.Y-1)*w+x)*4;
                distance=(y-hole.Y+1.0)/(hole.Height+1.0);
            }
            int i=(y*w+x)*4;
            for(int c=0;c<4;c++)guide[i+c]=(byte)Math.Round(original[start+c]*(1-distance)+original[end+c]*distance);
        }
        return FromPixels(guide,w,h);
    }
    public static BitmapSource RestoreBackground(BitmapSource source,BitmapSource completion,Rect box){
        // Ramp rises from 0 at the hole edge to 1 at the subject edge. A margin of zero, where the
        // hole is clipped by the image border, gives the completion at full strength on that side.
        double Ramp(double distance,int margin)=>margin<=0?1:Math.Clamp(distance/margin,0,1);
        int w=source.PixelWidth,h=source.PixelHeight;
        var hole=EraseRect(source,box);var motif=CropRect(source,box);
        var visual=new DrawingVisual();
        // The completion is stretched to the source size, so it may differ in resolution.
        using(var ctx=visual.RenderOpen())ctx.DrawImage(completion,new Rect(0,0,w,h));
        var target=new RenderTargetBitmap(w,h,96,96,PixelFormats.Pbgra32);target.Render(visual);
        var done=Pixels(target);var result=Pixels(source);
        for(int y=hole.Y;y<hole.Y+hole.Height;y++)for(int x=hole.X;x<hole.X+hole.Width;x++){
            // Inside the subject crop every ramp is 1, so the completion fully replaces it. Near
            // the hole edge it fades, e.g. margin 27 at the first column gives 0.5/27 ≈ 0.02.
            // Pixels outside the hole keep the original.
            double alpha=Math.Min(
                Math.Min(Ramp(x-hole.X+.5,motif.X-hole.X),Ramp(hole.X+hole.Width-x-.5,hole.X+hole.Width-(motif.X+motif.Width))),
                Math.Min(Ramp(y-hole.Y+.5,motif.Y-hole.Y),Ramp(hole.Y+hole.Height-y-.5,hole.Y+hole.Height-(motif.Y+motif.Height))));
            int i=(y*w+x)*4;
            for(int c=0;c<4;c++)result[i+c]=(byte)Math.Round(result[i+c]*(1-alpha)+done[i+c]*alpha);
        }
        return FromPixels(result,w,h);
    }
    public static BitmapSource PlaceMotif(BitmapSource source,BitmapSource background,Rect box,double scale){
        scale=Domain.CameraAnchorLayout.ClampScale(box.Width,box.Height,scale);
        int w=source.PixelWidth,h=source.PixelHeight;var visible=CropRect(source,box);
        // Same fitting as Compose: the crop's aspect ratio is kept inside box size × scale, and it
        // is centred over the background stretched to the whole frame.
        var crop=new CroppedBitmap(source,visible);double fit=Math.Min(box.Width*w*scale/crop.PixelWidth,box.Height*h*scale/crop.PixelHeight);
        double targetW=crop.PixelWidth*fit,targetH=crop.PixelHeight*fit;
        var target=new Rect((w-targetW)/2,(h-targetH)/2,targetW,targetH);
        var visual=new DrawingVisual();RenderOptions.SetBitmapScalingMode(visual,BitmapScalingMode.HighQuality);
        using(var ctx=visual.RenderOpen()){ctx.DrawImage(background,new Rect(0,0,w,h));ctx.DrawImage(crop,target);}
        var bitmap=new RenderTargetBitmap(w,h,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);bitmap.Freeze();return bitmap;
    }
    /// <summary>
    /// Preview of the reframed subject over the interpolated guide, before any completion exists.
    /// </summary>
    public static BitmapSource ComposeBackgroundZoom(BitmapSource source,Rect box,double scale)
        => PlaceMotif(source,BackgroundGuide(source,box),box,scale);
    public static BitmapSource FinishMotifOnly(BitmapSource source,BitmapSource completion,Rect box,double scale)
        => PlaceMotif(source,completion,box,scale);

    /// <summary>
    /// File.Create overwrites any existing file at the path.
    /// </summary>
    public static void SavePng(BitmapSource image,string path){
        var enc=new PngBitmapEncoder();enc.Frames.Add(BitmapFrame.Create(image));
        using var file=File.Create(path);enc.Save(file);
    }
}
