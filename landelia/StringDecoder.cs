namespace landelia
{
    using System;

    // PageCrawler's strings are kept hidden behind these keys and are not decoded here,
    // so every call says so instead of handing back text.
    public class StringDecoder
    {
        public static string Decode(string text, int key)
        {
            throw new NotSupportedException("StringDecoder.Decode: hidden string " + key + " is not decoded");
        }
    }
}
