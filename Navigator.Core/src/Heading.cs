/*
 * Finds the compass heading by sliding four pixel templates along a band near the top of a BGRA
 * frame and turning the best match's offset from center into degrees. Returns null when the frame
 * is too small or no match clearly wins.
 */
namespace Navigator.Core;

public static class Heading {
 static readonly (int,int,string[])[]Shapes={(0,0,new[]{"##..#","#.#.#","#..##","#...#"}),(90,0,new[]{"#####","#....","#....","#####"}),(180,2,new[]{"#####","#...#","....#","#####"}),(270,0,new[]{"#...#...#","#..###..#",".#.#.#.#.",".##...##."})};
 public static double? Read(byte[] bgra,int width,double scale){
  int S(int x)=>(int)Math.Round(x*scale);int Luma(int x,int y){var i=(width*y+x)*4;return(bgra[i]+bgra[i+1]*2+bgra[i+2])/4;}
  if(scale<.35||bgra.Length<width*4*Math.Ceiling(108*scale))return null;var c=width/2;int[]rows={2,6,12,16};double best=.71,second=0,heading=0;
  foreach(var(angle,y,shape)in Shapes){int w=shape[0].Length-1;double sc=0;int sx=0;int extent=Math.Min(S(200),c-S(19));for(int x=c-extent;x<=c+extent;x++){if(Luma(x-S(w),S(83+y+2))<120)continue;double fit=0;for(int r=0;r<4;r++){int yy=S(83+y+rows[r]);int a=Luma(x-S(w+4),yy),b=Luma(x+S(w+4),yy);if(a>145||b>145){fit=-100;break;}int m=(a+b)/2;for(int i=0;i<shape[r].Length;i++){double s=Math.Clamp((Luma(x+S(2*i-w),yy)-m-35)/120.0,0,1);fit+=shape[r][i]=='#'?s:1-s;}}double v=fit/(shape[0].Length*4)-Math.Abs(x-c)/scale*.00045;if(v>sc){sc=v;sx=x;}}
   // Each reference pixel off center shifts the heading by 0.375°, so a match 40 reference pixels
   // right of a 90° template gives 75°.
   double h=(angle-(sx-c)/scale*.375+360)%360;
   if(best>.71&&Math.Abs((h-heading+540)%360-180)<4){if(sc>best){best=sc;heading=h;}}
   else if(sc>best){second=best==.71?0:best;best=sc;heading=h;}else second=Math.Max(second,sc);
  }
  // Matches within 4° of the leader are not counted as rivals; the leader must beat the runner-up
  // by more than 0.025.
  return best>.71&&best-second>.025?heading:null;
 }
}
