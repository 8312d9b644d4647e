/*
 * Rewrites outgoing crafting requests and can answer album-page requests locally. The two crafting
 * handlers read the per-token port snapshot that KanCollePortInformationArrange builds from an
 * earlier port response. They append the player level and the first-fleet flagship ship id to the
 * form body in place, and return null. The album handler reads the requested page and category
 * from the form body. When the full-book switch is on, it builds a whole success response from the
 * two static album maps.
 */
namespace SolvoMex.AndroidCore.Modules.KanColle
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using LitJson;

    internal class KanColleApiHack
    {        
        /// <summary>
        /// Keyed by album number, and entries go into api_list as they are; a number with no entry
        /// is skipped, so gaps make a page shorter instead of failing.
        /// </summary>
        public static Dictionary<int, JsonData> ShipInfoMapByAlbumNo = new Dictionary<int, JsonData>();
        public static Dictionary<int, JsonData> ItemInfoMapByAlbumNo = new Dictionary<int, JsonData>();

        /// <summary>
        /// 修正 api_req_kousyou__createship 部分参数
        /// </summary>
        public static byte[] api_req_kousyou__createship(string KanColleToken, ref byte[] PostData)
        {
            // PostData is reassigned only after the new string is fully built, so any exception
            // leaves the original body untouched.
            try
            {
                // An unknown token yields a zeroed record, so the appended values are then 0
                // rather than an error.
                var kcport = KanCollePortInformationArrange.GetPortInfo(KanColleToken); //GetPortInfo;
                string postline = Encoding.Default.GetString(PostData);
                // %5F is the URL-encoded underscore, so the added keys decode to api_member_level2
                // and api_flagship_id2.
                postline += string.Format("&api%5Fmember%5Flevel2={0}&api%5Fflagship%5Fid2={1}", kcport.MemberLevel.ToString(), kcport.FirstFlagship.ToString());
                PostData = Encoding.Default.GetBytes(postline);
            }
            catch { }
            // The result comes only through the ref parameter; the return value never carries a
            // body.
            return null;
        }

        /// <summary>
        /// 修正 api_req_kousyou__createitem 部分参数
        /// </summary>
        public static byte[] api_req_kousyou__createitem(string KanColleToken, ref byte[] PostData)
        {
            // Same rewrite as the ship request, with the same two fields and the same failure
            // behaviour.
            try
            {
            var kcport = KanCollePortInformationArrange.GetPortInfo(KanColleToken); //GetPortInfo;
            string postline = Encoding.Default.GetString(PostData);
            postline += string.Format("&api%5Fmember%5Flevel2={0}&api%5Fflagship%5Fid2={1}", kcport.MemberLevel.ToString(), kcport.FirstFlagship.ToString());
            PostData = Encoding.Default.GetBytes(postline);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 离线图鉴 hack
        /// </summary>
        public static bool api_get_member__picture_book(string KanColleToken, byte[] PostData,ref JsonData json)
        {
            bool ret = false;
            int api_no = 0;
            int api_type = 0;
            // A missing or non-numeric api_no or api_type stays 0; api_no 0 skips the fake
            // entirely and the method returns false.
            string postString = Encoding.UTF8.GetString(PostData);
            var postDict = Tools.SplitUrlQuery(postString);
            try{
                api_no = Convert.ToInt32(postDict["api_no"]);
            }catch{}
            try{
                api_type = Convert.ToInt32(postDict["api_type"]);
            }catch{}
            if(ModuleConfig.LocalHack_UseFullBook && api_no > 0)
            {
                JsonData jsonFake = new JsonData();
                jsonFake["api_data"] = new JsonData();
                jsonFake["api_data"]["api_list"] = new JsonData();
                jsonFake["api_data"]["api_list"].SetJsonType(JsonType.Array);
                jsonFake["api_result"] = 1;
                jsonFake["api_result_msg"] = "成功";
                if(api_type == 1)
                {                    
                    // Each page covers 70 album numbers: page 1 is 1–70, and page 3 starts at
                    // (3-1)*70+1 = 141 and covers 141–210.
                    int cursor = (api_no - 1) * 70 + 1;
                    for(int i = 0;i< 70;++i)
                    {
                        if(ShipInfoMapByAlbumNo.ContainsKey(cursor + i))
                        {
                            jsonFake["api_data"]["api_list"].Add(ShipInfoMapByAlbumNo[cursor + i]);
                        }
                    }
                }else if(api_type == 2)
                {
                    int cursor = (api_no - 1) * 70 + 1;
                    for(int i = 0;i< 70;++i)
                    {
                        if(ItemInfoMapByAlbumNo.ContainsKey(cursor + i))
                        {
                            jsonFake["api_data"]["api_list"].Add(ItemInfoMapByAlbumNo[cursor + i]);
                        }
                    }
                }
                // An empty page sets api_data to null; any api_type other than 1 or 2 always ends
                // here.
                if(jsonFake["api_data"]["api_list"].Count < 1){jsonFake["api_data"] = null;}
                // json is replaced only on this path, so callers should use it only when the
                // method returns true.
                json = jsonFake;
                ret = true;
            }
            return ret;
        }
        
    }
}
