/*
 * Stores the nickname from a parsed socket/query response under the game token when it is present
 * and non-empty. It never edits json and always returns false.
 */
using LitJson;

namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
    class GameApiHack
    {

        /// <summary>
        /// socket/query接口HACK函数
        /// <remarks>当封包被成功解析时触发</remarks>
        /// </summary>
        /// <param name="GameToken"></param>
        /// <param name="PostData"></param>
        /// <param name="json"></param>
        public static bool socket_query(string GameToken, byte[] PostData, ref JsonData json)
        {
            if (json.ContainsKeyPath("nickname") && !string.IsNullOrEmpty(json["nickname"].ToString()))
            {
                ModuleStaticData.PlayerNickNameMap[GameToken] = json["nickname"].ToString();
            }
            return false;
        }

    }
}
