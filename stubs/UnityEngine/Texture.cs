// Stand-in for Unity (UnityEngine): Texture and Texture2D; no pixel is read back.
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }

        public void SetPixel(int x, int y, Color color) { }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }
}
