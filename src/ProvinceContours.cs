/*
 * Resolves which province id lies under a world point from a baked, deflate-compressed sample
 * grid, centred on the map at two samples per world unit. Each sample is three bytes: a 16-bit
 * little-endian id followed by a blend weight. Load returns null when the asset is missing or does
 * not match the map, and the other methods need an instance that Load has built.
 */
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace RiverOfHistory {
    /// Baked province ownership samples at twice the map grid resolution: each sample holds a
    /// province id and a blend weight, and a point is resolved by a weighted vote of its four neighbours.
    internal sealed class ProvinceContours {
        private readonly int width, height;
        private readonly byte[] samples;
        private ProvinceContours(int w,int h,byte[] data){width=w;height=h;samples=data;}

        internal static ProvinceContours Load(WorldMap map){
            var asset=Resources.Load<TextAsset>("WorldRelief/ProvinceContours"); if(asset==null)return null;
            var bytes=asset.bytes; if(bytes.Length<8||bytes[0]!=80||bytes[1]!=67||bytes[2]!=66||bytes[3]!=49)return null;
            int w=bytes[4]+256*bytes[5],h=bytes[6]+256*bytes[7];
            // CreateTexture uploads the whole grid, so it must fit in one texture.
            if(w!=map.GridW*2||h!=map.GridH*2||SystemInfo.maxTextureSize<w) return null;
            var data=new byte[w*h*3];
            using(var input=new MemoryStream(bytes,8,bytes.Length-8,false))
            using(var inflate=new DeflateStream(input,CompressionMode.Decompress))
            for(int read=0;read<data.Length;){int n=inflate.Read(data,read,data.Length-read); if(n==0)throw new InvalidDataException("Incomplete province contour samples"); read+=n;}
            map.ApplyIslandIndex(data);
            return new ProvinceContours(w,h,data);
        }
        internal Texture2D CreateTexture(){
            // Point filtering keeps neighbouring ids from blending when the texture is sampled.
            var t=new Texture2D(width,height,TextureFormat.RGB24,false,true){name="Native province contours",filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};
            t.LoadRawTextureData(samples); t.Apply(false,true); return t;
        }
        int Id(int pos){return samples[pos]+256*samples[pos+1];}
        internal Vector2 InteriorPoint(int id,Vector2 point){if(Pick(point.x,point.y)==id)return point;
            // Scans raw ids in squares growing out to 16 samples and returns the centre of the
            // first match, or the original point if none matches.
            int cx=Mathf.FloorToInt(point.x*2+width*.5f),cy=Mathf.FloorToInt(point.y*2+height*.5f);
            for(int radius=1;radius<=16;radius++)for(int y=Mathf.Max(0,cy-radius);y<=Mathf.Min(height-1,cy+radius);y++)for(int x=Mathf.Max(0,cx-radius);x<=Mathf.Min(width-1,cx+radius);x++)if(Id(3*(y*width+x))==id)return new Vector2((x+.5f-width*.5f)*.5f,(y+.5f-height*.5f)*.5f);
            return point;
        }
        internal int Pick(float worldX,float worldY){
            // Example: width 3072 and worldX 0 give sx 1535.5, which blends columns 1535 and 1536
            // at fx 0.5.
            float sx=Mathf.Clamp(worldX*2+width*.5f-.5f,0,width-1),sy=Mathf.Clamp(worldY*2+height*.5f-.5f,0,height-1);
            int x=(int)sx,y=(int)sy; float fx=sx-x,fy=sy-y;
            // A neighbour past the last row or column falls back to the same sample; p3 is the
            // diagonal corner.
            int p0=3*(y*width+x),p1=x+1<width?p0+3:p0,p2=y+1<height?p0+3*width:p0,p3=p2+p1-p0;
            int id0=Id(p0),id1=Id(p1),id2=Id(p2),id3=Id(p3);
            if(id0==id1&&id0==id2&&id0==id3)return id0;
            float w0=(1-fx)*(1-fy)*samples[p0+2],w1=fx*(1-fy)*samples[p1+2];
            float w2=(1-fx)*fy*samples[p2+2],w3=fx*fy*samples[p3+2];
            // Votes are summed per id, and a tie keeps the earlier id. Example: with fx 0.25, fy 0
            // and corners A and B both at weight 255, A scores 191.25 and B 63.75, so A wins.
            int best=id0; float highest=Score(id0);
            void Compare(int id){float score=Score(id);if(score>highest){best=id;highest=score;}}
            Compare(id1);Compare(id2);Compare(id3);return best;
            float Score(int id)=>(id0==id?w0:0)+(id1==id?w1:0)+(id2==id?w2:0)+(id3==id?w3:0);
        }
    }
}
