/*
 * Learns which name belongs to each non-quest marker color by pairing label plates with compass
 * markers at matching angles. A name is adopted only after three agreeing Observe calls in a row
 * and stays in Names until Clear.
 */
namespace Navigator.Core;

public sealed class NameTracker{
 static readonly HashSet<string>Ignore=new(StringComparer.OrdinalIgnoreCase){"Campfire","Lagerfeuer","Wood","Holz","Collect","Take","Pickup","Loot","Search","Craft","Building","Interagieren","Öffnen","Sammeln","Stein","Stone","Press","Hold","Open","Close","Interaction","Use","Inventory","Inventar","Cancel","Revive","Survival","Remove","Storage","Water","Essen","Trinken","Snow","Warning","Fire","Survivor","Pick","Place","Blueprints","Unlock","Rotate","Dog","Hund"};
 readonly Dictionary<string,(string Name,int Votes)>votes=new();
 public Dictionary<string,string>Names{get;}=new();
 public void Clear(){Names.Clear();votes.Clear();}
 public void Observe(List<Bearing>bearings,List<Plate>labels,int width,int height){
  var friends=bearings.Where(p=>p.Color!="quest").ToArray();var groups=new Dictionary<string,List<string>>();
  // A plate's angle is the arctangent of its offset from center over 0.68 of the height, so a
  // label at center plus 0.68·height reads as 45°; it counts only if exactly one marker lies
  // within 10° and that color appears once.
  foreach(var plate in labels){var name=plate.Name.Trim();if(name.Length<3||name.Length>32||name.Any(char.IsWhiteSpace)||name.Count(char.IsLetter)<2||Ignore.Contains(name))continue;if(name.Any(c=>!char.IsLetterOrDigit(c)&&!"_.-[]".Contains(c)))continue;if(plate.Y<height*.135||plate.Y>height*.79||plate.X<width*.1||plate.X>width*.9||plate.Height<height*.011||plate.Height>height*.026)continue;var angle=Math.Atan((plate.X-width*.5)/(height*.68))*180/Math.PI;var near=friends.Where(b=>Math.Abs(b.Degrees-angle)<10).ToArray();if(near.Length!=1||friends.Count(b=>b.Color==near[0].Color)!=1)continue;if(!groups.TryGetValue(near[0].Color,out var values))groups[near[0].Color]=values=new();values.Add(name);}
  foreach(var key in votes.Keys.Except(groups.Keys).ToArray())votes.Remove(key);
  // A vote resets when a color gets zero or several names or the name changes; at three votes the
  // name is stored unless another color already holds it.
  foreach(var(color,values)in groups)if(values.Count!=1)votes.Remove(color);else{var name=values[0];var old=votes.GetValueOrDefault(color);var count=old.Name==name?old.Votes+1:1;votes[color]=(name,count);if(count>=3&&!Names.Any(pair=>pair.Key!=color&&pair.Value==name))Names[color]=name;}
 }
}
