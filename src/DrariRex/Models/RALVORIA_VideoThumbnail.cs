/*
 * Plain holder for one thumbnail candidate's pixel size and image URL.
 */
namespace DrariRex.Models
{
    public class RALVORIA_VideoThumbnail
    {
        public int Height; 
        public int Width;
        public string Url;
    }
}
