/*
 * Keeps teammate markers steady by remembering each color's last bearing in world terms and
 * re-deriving its screen angle from the latest heading. Quest markers bypass this memory and are
 * reported as seen.
 */
namespace Navigator.Core;

public record Track(string Color,double Degrees,double? World,long Age);
public sealed class Tracker{
 readonly Dictionary<string,List<Track>>last=new();double? lastHeading;
 public void Clear(){last.Clear();lastHeading=null;}
 static double Wrap(double d)=>(d%360+540)%360-180;
 public List<Track>Update(List<Bearing>visible,double? heading,long now){if(heading is not null)lastHeading=heading;var result=new List<Track>();
  foreach(var m in visible.Where(m=>m.Color=="quest"))result.Add(new(m.Color,m.Degrees,null,0));
  foreach(var g in visible.Where(m=>m.Color!="quest").GroupBy(m=>m.Color)){var old=last.GetValueOrDefault(g.Key,new());var tracks=new List<Track>();
   foreach(var m in g){var d=m.Degrees;double? wd=heading is null?null:(heading.Value+m.Degrees+360)%360;
    // Only a lone marker seen again within 220 time units is smoothed, blending 46% prediction
    // with 54% reading when they differ by under 6°.
    if(old.Count==1&&g.Count()==1&&now-old[0].Age<220){var prev=old[0];var pred=prev.World is null||heading is null?prev.Degrees:Wrap(prev.World.Value-heading.Value);if(Math.Abs(pred-d)<6)d=pred*.46+d*.54;if(wd is not null)wd=(heading+d+360)%360;}
    tracks.Add(new(m.Color,d,wd,now));}
   last[g.Key]=tracks;
  }
  // Colors missing from this call stay in last and are reported with growing Age; only Clear drops
  // them.
  foreach(var values in last.Values)foreach(var t in values){var age=now-t.Age;var d=age>0&&lastHeading is not null&&t.World is not null?Wrap(t.World.Value-lastHeading.Value):t.Degrees;result.Add(t with{Degrees=d,Age=age});}
  return result;
 }
}
