/*
 * Extracts a small port summary from a port response and stores it per token, so later request
 * rewriting can use it. The summary holds player level, furniture coins and the ship id of the
 * first fleet's flagship. An instance holds one token and one response; StartArrange runs Work
 * once on a new thread, and GetPortInfo reads the stored result. Both sides lock the same static
 * object, so a reader sees either the previous entry or the finished new one, never a half-filled
 * one. A read before the work finishes gets the previous entry or zero defaults.
 */
namespace SolvoMex.AndroidCore.Modules.KanColle
{
    using System.Collections.Generic;
    using System.Threading;
    using LitJson;

    internal class KanCollePortInformationArrange
    {
        /// <summary>
        /// Serves only as the shared monitor guarding every read and write of PortInfoMap.
        /// </summary>
        private static Mutex ArrangeLocker = new Mutex(true);
        /// <summary>
        /// One entry per token, replaced whole on each successful parse.
        /// </summary>
        private static Dictionary<string, KanCollePortInformation> PortInfoMap = new Dictionary<string, KanCollePortInformation>();

        private JsonData _json;
        private Thread WorkThread;
        public static KanCollePortInformation GetPortInfo(string token)
        {
            lock (ArrangeLocker)
            {
                if (PortInfoMap.ContainsKey(token))
                {
                    return PortInfoMap[token];
                }
            }
            // The zeroed record is built fresh and not stored, so callers can read its fields
            // without null checks.
            return new KanCollePortInformation { MemberLevel = 0, FirstFlagship = 0, FurnitureCoin = 0 };
        }

        private string _token = string.Empty;

        public KanCollePortInformationArrange(string token, JsonData json)
        {
            _token = token;
            _json = json;
        }

        public void StartArrange()
        {
            // Repeated calls do nothing, so each instance parses its response at most once.
            if (WorkThread == null)
            {
                WorkThread = new Thread(Work);
                WorkThread.Start();
            }
        }

        private void Work()
        {
            lock (ArrangeLocker)
            {
                // Any exception drops this update silently; since the map is written only at the
                // end, the earlier entry for the token survives.
                try
                {
                    // Only a response whose api_result is "1" and whose api_data is an object
                    // updates the map; anything else keeps the old entry.
                    if (_json != null && _json.ContainsKeyPath("api_result") && _json["api_result"].ToString() == "1" && _json.ContainsKeyPath("api_data") && _json["api_data"].IsObject)
                    {
                        // Fields not found below stay 0, yet the record still replaces the
                        // previous one.
                        KanCollePortInformation nowInfo = new KanCollePortInformation { MemberLevel = 0, FirstFlagship = 0 };

                        //basic_info
                        if (_json.ContainsKeyPath("api_data", "api_basic","api_level") && _json["api_data"]["api_basic"]["api_level"].IsInt)
                        {
                            JsonData _basic = _json["api_data"]["api_basic"];
                            //memberLevel                            
                            if (_basic.ContainsKeyPath("api_level") && _basic["api_level"].IsInt)
                            {
                                nowInfo.MemberLevel = (int)_basic["api_level"];
                            }
                            //furnitureCoin
                            if (_basic.ContainsKeyPath("api_fcoin") && _basic["api_fcoin"].IsInt)
                            {
                                nowInfo.FurnitureCoin = (int)_basic["api_fcoin"];
                            }
                        }

                        // This is the instance id from api_deck_port[0].api_ship[0]; 0 means no
                        // flagship was found and skips the ship search.
                        int fleetShipId = 0;
                        //首支舰队中旗舰舰船ID
                        if (_json["api_data"].ContainsKeyPath("api_deck_port") && _json["api_data"]["api_deck_port"].IsArray && _json["api_data"]["api_deck_port"].Count > 0)
                        {
                            JsonData fleet1 = _json["api_data"]["api_deck_port"][0];
                            if (fleet1.ContainsKeyPath("api_ship") && fleet1["api_ship"].IsArray && fleet1["api_ship"].Count > 0 && fleet1["api_ship"][0].IsInt)
                            {
                                fleetShipId = (int)fleet1["api_ship"][0];
                            }
                        }

                        if (fleetShipId > 0 && _json["api_data"].ContainsKeyPath("api_ship") && _json["api_data"]["api_ship"].IsArray && _json["api_data"]["api_ship"].Count > 0)
                        {
                            // Matching api_id against the instance id and taking api_ship_id turns
                            // it into the ship's type id. For example, a deck entry of 42 and the
                            // ship with api_id 42 and api_ship_id 183 give 183. With no match,
                            // FirstFlagship stays 0.
                            foreach (JsonData shipdata in _json["api_data"]["api_ship"])
                            {
                                if (shipdata.IsObject)
                                {
                                    if (shipdata.ContainsKeyPath("api_id") && shipdata["api_id"].IsInt && (int)shipdata["api_id"] == fleetShipId)
                                    {
                                        //found fleet1 in api_ship list
                                        if (shipdata.ContainsKeyPath("api_ship_id") && shipdata["api_ship_id"].IsInt)
                                        {
                                            nowInfo.FirstFlagship = (int)shipdata["api_ship_id"];
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // Insert or overwrite, so a token always maps to its latest parsed port.
                        if (PortInfoMap.ContainsKey(_token))
                        {
                            PortInfoMap[_token] = nowInfo;
                        }
                        else
                        {
                            PortInfoMap.Add(_token, nowInfo);
                        }
                    }
                }
                catch { }
            }
        }
    }
}
