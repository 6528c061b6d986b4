/*
 * Stand-in for the client of the game publisher's character web service for WoW (character
 * profiles by realm and name). Character links point at the stand-in server
 * (StandIn.ServiceEndpoint); it holds no profiles, so a profile lookup finds none and sends no
 * request.
 */
using System;
using Newtonsoft.Json.Linq;
using StandIn;

namespace Dratavo.Radium.GameAPI
{
    public class WoWClient
    {
        private readonly string _realmListDomain;

        public WoWClient(string realmListDomain)
        {
            _realmListDomain = realmListDomain;
        }

        public string GetCharacterUri(string realm, string characterName)
        {
            return ServiceEndpoint.Url($"wow/{Uri.EscapeDataString(_realmListDomain)}/character/{Uri.EscapeDataString(realm)}/{Uri.EscapeDataString(characterName)}").AbsoluteUri;
        }

        /// <summary>The character's profile with the given fields; null, as the stand-in has none.</summary>
        public JObject GetCharacterProfile(string characterUri, string[] fields) => null;

        // No profile is ever given, so there is nothing to read from one.
        public string GetThumbnail(JObject profile) => null;

        public string GetDescription(JObject profile) => null;

        public string GetGuildName(JObject profile) => null;

        public string GetCharacterPage(string name, string region) => GetCharacterUri(region, name);
    }
}
