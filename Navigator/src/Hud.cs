/*
 * Builds and updates a borderless, topmost, transparent WPF overlay that sits beside a game
 * window. It shows a header with a status badge, a chart area, a team list, a status and hint box,
 * and a row of shortcut keys. The constructor builds the layout once. Initialize stores the window
 * handle that Position later needs, so it must run first. The chart shows either a pinned map or
 * scene image with markers, drawn by DrawPin, or the compass Scope fed by Radar. The cache keys
 * previous and teamKey let repeated calls skip redrawing, so every method that changes what should
 * appear clears them or bumps Revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Navigator.Core;

namespace Navigator;

internal class Hud:Window{
 private nint handle;
 [DllImport("user32",EntryPoint="GetWindowRect")]static extern bool GetWindowRect(nint hwnd,out RectI rect);
 [DllImport("user32",EntryPoint="GetWindowLongPtrW")]static extern nint GetWindowLongPtrW(nint hwnd,int index);
 [DllImport("user32",EntryPoint="SetWindowLongPtrW")]static extern nint SetWindowLongPtrW(nint hwnd,int index,nint value);
 [DllImport("user32",EntryPoint="SetWindowPos")]static extern bool SetWindowPos(nint hwnd,nint after,int x,int y,int width,int height,uint flags);
 /// <summary>
 /// Field order must match the four ints GetWindowRect writes: left, top, right, bottom.
 /// </summary>
 struct RectI{public int Left,Top,Right,Bottom;}
 /// <summary>
 /// The key order also sets the number in the "Player N" fallback name, and "quest" entries are
 /// kept out of the team list.
 /// </summary>
 public static readonly Dictionary<string,string> Colors=new(){["red"]="#FF6864",["white"]="#F7FFFF",["blue"]="#73BDFF",["green"]="#7DE8A2",["violet"]="#D7A1FF",["orange"]="#FF994D",["quest"]="#FFCD61"};
 static readonly Brush Mint=ColorOf("#93EFD7"),Muted=ColorOf("#ABC6CB"),Gold=ColorOf("#FFCD82"),Ink=ColorOf("#071F2A"),LineColor=ColorOf("#33545D");
 private Settings options=new Settings();private readonly StackPanel panel=new(),team=new();private readonly Scope scope=new();private readonly Border shell=new();private readonly StackPanel shortcuts=new(){Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center};
 private string teamKey="";
 private readonly TextBlock header=Label("",12,Mint,true),info=Label("",10,Muted,true),hint=Label("",14,Brushes.White,true),mode=Label("",11,Muted,true),status=Label("",11,Mint,true);
 private readonly Canvas chart=new(){Width=304,Height=170,ClipToBounds=true,Margin=new(0,7,0,5)};
 /// <summary>
 /// pinned keeps the last capture with its pins, whether it was a map, and when it was taken.
 /// showPin chooses between that image and the compass, large selects the wide chart, and previous
 /// holds the key of the last chart drawing.
 /// </summary>
 private (Frame frame,List<Pin> pins,bool map,DateTime time)? pinned;private bool showPin,large;private string previous="";
 /// <summary>
 /// Names per marker color given through Learned, used only when Settings has no non-empty name for
 /// that color.
 /// </summary>
 private readonly Dictionary<string,string> learned=new();
 private static Brush ColorOf(string hex)=>new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
 private static TextBlock Label(string t,double size,Brush color,bool bold=false)=>new(){Text=t,FontSize=size,Foreground=color,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,TextWrapping=TextWrapping.Wrap,TextTrimming=TextTrimming.CharacterEllipsis};
 internal bool IsPinned=>showPin;
 public long Revision{get;private set;}public bool Loading{get;set;}
 private string L(string de,string en)=>options.English?en:de;
 public Hud(){
  // The chart starts at 312×196; Position later resizes it to fit the game window.
  Title="Permafrost Navigator · HUD";WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;ShowInTaskbar=false;ShowActivated=false;Topmost=true;AllowsTransparency=true;Background=Brushes.Transparent;SizeToContent=SizeToContent.WidthAndHeight;FontFamily=new("Segoe UI");panel.Width=chart.Width=312;chart.Height=196;
  var headerRow=new Grid();
  var dot=new Canvas{Width=24,Height=24,HorizontalAlignment=HorizontalAlignment.Left};dot.Children.Add(new Ellipse{Width=24,Height=24,Stroke=Mint,StrokeThickness=1.5,Fill=Ink});dot.Children.Add(new Polygon{Fill=Mint,Points=new(new[]{new Point(12,4),new Point(19,18),new Point(12,15),new Point(5,18)})});headerRow.Children.Add(dot);header.Margin=new(33,0,0,0);header.VerticalAlignment=VerticalAlignment.Center;headerRow.Children.Add(header);headerRow.Children.Add(new Border{Child=info,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center,CornerRadius=new(6),BorderThickness=new(1),BorderBrush=ColorOf("#807BC0BF"),Padding=new(7,3,7,3)});panel.Children.Add(headerRow);panel.Children.Add(new Border{Height=1,Background=ColorOf("#5276A4A8"),Margin=new(0,10,0,0)});panel.Children.Add(chart);mode.HorizontalAlignment=HorizontalAlignment.Center;mode.Margin=new(0,0,0,5);panel.Children.Add(mode);panel.Children.Add(team);var content=new StackPanel{Children={status}};hint.Margin=new(0,5,0,0);hint.MaxHeight=190;hint.LineHeight=20;content.Children.Add(hint);panel.Children.Add(new Border{Child=content,Background=ColorOf("#48031B22"),BorderThickness=new(2,0,0,0),BorderBrush=Mint,Padding=new(11,8,8,9),Margin=new(0,10,0,12)});panel.Children.Add(shortcuts);
  shell.Padding=new(16,14,16,14);shell.CornerRadius=new(17);shell.BorderThickness=new(1);shell.BorderBrush=ColorOf("#9573AEBA");shell.Child=panel;Content=shell;
 }
 /// <summary>
 /// Keeps the window's current extended style bits and ORs more in, then applies the settings.
 /// </summary>
 public void Initialize(nint hwnd,Settings o){handle=hwnd;SetWindowLongPtrW(handle,-20,GetWindowLongPtrW(handle,-20)|0x080000A0);Configure(o);}
 public void Configure(Settings o){
  // The opacity is clamped, so a setting of 0.2 is shown as 0.4.
  options=o;shell.Background=new LinearGradientBrush(Color.FromRgb(21,57,68),Color.FromRgb(4,22,32),75){Opacity=Math.Clamp(o.PanelOpacity,0.4,1.0)};header.Text="PERMAFROST  NAVIGATOR";shortcuts.Children.Clear();
  void Key(string key,string caption){shortcuts.Children.Add(new Border{Child=Label(key,10,Mint,true),Background=ColorOf("#85051B24"),BorderBrush=ColorOf("#7865999F"),CornerRadius=new(4),BorderThickness=new(1),Padding=new(4,2,4,2)});shortcuts.Children.Add(new TextBlock{Text=caption,FontSize=11,Margin=new(4,0,8,0),Foreground=Brushes.White,VerticalAlignment=VerticalAlignment.Center});}
  Key("F7",L("Feuer","Fire"));Key("F9",L("Tipp","Tip"));Key("F10",L("Karte","Map"));Key(L("Strg","Ctrl")+"+F8",L("Optionen","Settings"));
  // The hint is empty only before the first Configure, so the welcome text appears once and later
  // calls keep the current tip. Clearing previous and teamKey makes the team list and chart redraw
  // in the new language.
  if(hint.Text.Length==0)Reset();previous="";teamKey="";if(showPin)DrawPin();}
 public void Campfire(){status.Text=L("LAGERFEUER   /   2 STEINE + HOLZ","CAMPFIRE   /   2 STONE + WOOD");hint.Text=L("1   Sammle mit F zwei Steine und Holz.\n2   B → Rechtsklick → Survival → Campfire.\n3   Auf ebenem Boden bei grüner Vorschau platzieren.\n4   F → Holz ins Brennstofffeld → X zum Anzünden.","1   Use F to collect two stone and wood.\n2   B → right click → Survival → Campfire.\n3   Place on level ground when green.\n4   Open with F, drag wood to the fuel slot and press X to light.");}
 /// <summary>
 /// Only a color whose name actually changed invalidates the caches, so repeating the same names
 /// causes no redraw.
 /// </summary>
 public void Learned(Dictionary<string,string> names){foreach(var (color,name) in names)if(learned.GetValueOrDefault(color)!=name){learned[color]=name;teamKey="";previous="";}}
 public void ClearTeam(){learned.Clear();team.Children.Clear();teamKey="";previous="";}
 /// <summary>
 /// Increasing Revision makes any cached DrawPin key stale, even though pinned is dropped anyway.
 /// </summary>
 public void Reset(){ClearTeam();pinned=null;showPin=large=false;Revision++;previous="";chart.Children.Clear();hint.Text=L("Drücke F9 für deinen nächsten Schritt. Öffne die Karte im Journal und drücke F10, um sie hier anzuheften.","Press F9 for your next step. Open the journal map and press F10 to pin it here.");status.Text=options.Provider+"  ·  "+L("BEREIT","READY");mode.Text="";}
 /// <summary>
 /// Width is 545 for a large pin and 312 otherwise, capped at 48% of the game width in DIPs but
 /// never below 260. For example, 1280 px at scale 1.25 gives 1024 DIPs, so a large pin becomes
 /// 491.5 wide and 276.5 high (16:9). The vertical scale is the game height over chart height plus
 /// 465, clamped to .55–1. For 720 px that is 576/741.5 ≈ 0.78. The transform is replaced only when
 /// it changes by more than .01, to avoid relayout on every call.
 /// </summary>
 public void Position(nint game){if(!GetWindowRect(game,out var b))return;double scale=VisualTreeHelper.GetDpi(this).DpiScaleX,chartWidth=showPin&&large?545:312;chartWidth=Math.Min(chartWidth,Math.Max(260,(b.Right-b.Left)/scale*0.48));panel.Width=chart.Width=chartWidth;chart.Height=showPin?chartWidth*9/16:196;double scaleY=Math.Clamp((b.Bottom-b.Top)/scale/(chart.Height+465),.55,1);if(Math.Abs(panel.LayoutTransform.Value.M11-scaleY)>.01)panel.LayoutTransform=new ScaleTransform(scaleY,scaleY);int x=options.Right?b.Right-(int)((chartWidth*scaleY+49)*scale):b.Left+(int)(18*scale);SetWindowPos(handle,-1,x,b.Top+(int)(40*scale),0,0,0x0011);}
 /// <summary>
 /// The badge shows the first that applies: key conflict, loading, the remaining count, or "F8".
 /// The DrawPin call returns early while its key is unchanged.
 /// </summary>
 public void Info(int remaining,bool conflict){info.Text=conflict?L("BELEGT","KEY BUSY"):Loading?L("ANALYSE …","READING …"):remaining>0?"AUTO · "+remaining:"F8";if(showPin&&pinned!=null)DrawPin();}
 public void Status(string t){status.Text=t;}public void Error(string t){status.Text=L("HINWEIS","NOTICE");hint.Text=t;}public void ShowTip(string t){status.Text=options.Provider+"   /   "+L("NÄCHSTER SCHRITT","NEXT STEP")+"   ·   "+DateTime.Now.ToString("HH:mm:ss");hint.Text=t;}
 /// <summary>
 /// A scene capture never replaces a pinned map. A map is shown at once, while a scene is only
 /// stored and the mode line tells how to switch to it.
 /// </summary>
 public void Pin(Frame frame,List<Pin> pins,bool map){if(!map&&pinned?.map==true)return;pinned=(frame,pins,map,DateTime.Now);showPin=map;Revision++;previous="";if(showPin)DrawPin();else mode.Text=L("Strg+F10   /   KI-Fundorte im Bild","Ctrl+F10   /   AI scene markers");}
 public void Switch(){if(pinned==null){Error(L("Zuerst die Spielkarte öffnen und F10 drücken.","Open the game map and press F10 first."));return;}showPin=!showPin;Revision++;previous="";if(showPin)DrawPin();}
 /// <summary>
 /// Nothing is drawn here: the next Position resizes the chart, and the next Info or Switch call
 /// redraws it under a new key.
 /// </summary>
 public void Zoom(){if(pinned!=null){showPin=true;large=!large;Revision++;previous="";}}
 private void Add(UIElement e,double x,double y){chart.Children.Add(e);Canvas.SetLeft(e,x);Canvas.SetTop(e,y);}
 /// <summary>
 /// Add positions by the top-left corner, so the radius is subtracted to centre the dot on x,y.
 /// </summary>
 private void Dot(double x,double y,Brush b,double radius=5){Add(new Ellipse{Width=2*radius,Height=2*radius,Fill=b,Stroke=Ink,StrokeThickness=1.5},x-radius,y-radius);}
 /// <summary>
 /// The label is measured first so it can be clamped inside the chart; a label wider than the chart
 /// ends up clamped to 0.
 /// </summary>
 private void MapLabel(string name,double x,double y,Brush color){var text=Label(name,11,color,true);text.MaxWidth=110;text.MaxHeight=16;var l=new Border{Background=Ink,Padding=new(4,1,4,1),CornerRadius=new(3),Child=text};l.Measure(new(double.PositiveInfinity,double.PositiveInfinity));Add(l,Math.Clamp(x-l.DesiredSize.Width/2,0,chart.Width-l.DesiredSize.Width),Math.Clamp(y,0,chart.Height-18));}
 /// <summary>
 /// The key combines Revision with the chart size, so a resize alone forces a redraw. A map is
 /// cropped to a centred 16:9 strip: 2560×1080 gives source 1920 and offsetX 320. Pin coordinates
 /// are fractions of the full frame, so x is shifted by offsetX and pins that fall in the cropped
 /// margins are skipped. Labels go above their dot, or below it when the dot is within 22 of the
 /// top.
 /// </summary>
 private void DrawPin(){if(pinned==null)return;var (frame,pins,map,time)=pinned.Value;string key=Revision+"-"+chart.Width+"x"+chart.Height;if(previous==key)return;previous=key;chart.Children.Clear();var image=frame.Image;int w=image.PixelWidth,h=image.PixelHeight;int source=map?Math.Min(w,(int)(h*16.0/9)):w,offsetX=(w-source)/2;if(source<w)image=new CroppedBitmap(image,new(offsetX,0,source,h));double scale=Math.Min(chart.Width/source,chart.Height/h),left=(chart.Width-source*scale)/2,top=(chart.Height-h*scale)/2;Add(new Image{Source=image,Width=source*scale,Height=h*scale},left,top);foreach(var pin in pins){double x=left+(pin.X*w-offsetX)*scale,y=top+pin.Y*h*scale;if(x<0||x>chart.Width)continue;var color=pin.Kind=="self"?Brushes.White:pin.Kind=="team"?Mint:pin.Kind=="resource"?Brushes.LightSkyBlue:Gold;Dot(x,y,color);MapLabel(pin.Name,x,y<22?y+6:y-22,color);}mode.Text=(map?L("KARTE","MAP"):L("SZENE","SCENE"))+"  ·  "+time.ToString("HH:mm:ss")+(pins.Count>0?"   /   "+L("KI","AI"):"")+"    "+L("Strg+F10  Live","Ctrl+F10  Live")+"   ⇧ F10  ±";}
 /// <summary>
 /// Lookup order: quest, non-empty settings name, learned name, then "Player N", where N is the
 /// 1-based position of the color in Colors. An unknown color gives IndexOf -1 and so "Player 0".
 /// </summary>
 private string MarkerName(Track point){if(point.Color=="quest")return L("Ziel","Quest");if(options.Names.TryGetValue(point.Color,out var name)&&name.Length>0)return name;return learned.TryGetValue(point.Color,out var own)?own:L("Spieler ","Player ")+(Array.IndexOf(Colors.Keys.ToArray(),point.Color)+1);}
 /// <summary>
 /// 90000 ms gives "1 min" because of integer division, and 300 ms gives "1 s" because of the Max.
 /// </summary>
 private static string Age(long ms)=>ms>=60000?$"{ms/60000} min":$"{Math.Max(1,ms/1000)} s";
 /// <summary>
 /// Rounds the heading to the nearest of eight 45° sectors. For example, 100° gives 2.22, which
 /// rounds to 2 and selects E (German O).
 /// </summary>
 private string World(Track p)=>p.World is not {} w?"":(options.English?"N NE E SE S SW W NW":"N NO O SO S SW W NW").Split(' ')[(int)Math.Round(w/45)%8];
 /// <summary>
 /// The team list shows at most four non-quest tracks, ordered by color. Its signature rounds
 /// Degrees to 3° steps and adds the age only past 400 ms, so jitter does not rebuild the rows. The
 /// arrow is ↑ within 4° ahead, ↓ beyond 155°, and otherwise left for negative, right for positive.
 /// While a pin is shown the chart is left alone. Otherwise the compass key includes every point,
 /// quests too, at 1° steps. Scope is re-added only after DrawPin has cleared the chart, and it
 /// receives MarkerName to label its markers.
 /// </summary>
 public void Radar(List<Track> points){var shown=points.Where(p=>p.Color!="quest").OrderBy(p=>p.Color).Take(4).ToList();string signature=string.Join("/",shown.Select(p=>p.Color+World(p)+Math.Round(p.Degrees/3)+(p.Age>400?Age(p.Age):"")));if(teamKey!=signature){teamKey=signature;team.Children.Clear();foreach(var p in shown){var color=ColorOf(Colors.GetValueOrDefault(p.Color,"#FFFFFF"));var row=new DockPanel{Margin=new(2,5,2,0)};var age=Label(p.Age<=400?"LIVE":L("zuletzt ","last ")+Age(p.Age),11,p.Age<=400?Mint:Gold,true);DockPanel.SetDock(age,Dock.Right);row.Children.Add(age);string arrow=Math.Abs(p.Degrees)<4?"↑":Math.Abs(p.Degrees)>155?"↓":p.Degrees<0?"←":"→";var name=Label("●  "+MarkerName(p),13,color,true);name.Width=146;name.MaxHeight=35;row.Children.Add(name);row.Children.Add(Label($"{World(p)}   {arrow}  {Math.Abs(Math.Round(p.Degrees))}°",12,Brushes.White,true));team.Children.Add(new Border{Child=row,Padding=new(7,0,7,5),Background=ColorOf("#40031B24"),CornerRadius=new(6),Margin=new(0,3,0,0)});}}if(showPin)return;string key="R"+chart.Width+"x"+chart.Height+string.Join(",",points.Select(p=>p.Color+Math.Round(p.Degrees)+(p.Age>400?"old":"")));if(key==previous)return;previous=key;if(!chart.Children.Contains(scope)){chart.Children.Clear();chart.Children.Add(scope);}scope.Width=chart.Width;scope.Height=chart.Height;scope.Refresh(points,MarkerName);mode.Text=points.Count>0?L("Blick ↑     ·     ● sichtbar     ○ zuletzt gesehen","Facing ↑     ·     ● visible     ○ last seen"):L("KOMPASS    /    Keine klaren Marker","COMPASS    /    No clear markers");}
}
