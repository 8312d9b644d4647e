/*
 * One request held for batching: method, target, headers, body, its own post id, and the leader id
 * a waiter waited on.
 */
namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
    class GameApiPostInfo
    {
        public HttpRequestMethod Method = HttpRequestMethod.GET;
        public string Host = "";
        public string Path = "";
        public string Query = "";
        public HttpHeaderMapInfo RawHeaders;
        public byte[] PostData;
        public uint PostId;

        public uint WaitPostId;
    }
}
