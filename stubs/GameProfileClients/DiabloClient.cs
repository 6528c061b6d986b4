/*
 * Stand-in for the client of the game publisher's profile web service for Diablo III (career
 * profiles of a battle tag in one region). It builds the avatar and career-page links on the
 * stand-in server (StandIn.ServiceEndpoint) instead of asking the publisher's service, and sends
 * no request.
 */
using System;
using StandIn;

namespace Dratavo.Radium.GameAPI
{
    public class DiabloClient
    {
        private readonly string _region;

        public DiabloClient(string region)
        {
            _region = region;
        }

        /// <summary>The avatar of the career of battleTag, which plays on the ladder as ladderBattleTag.</summary>
        public string GetAvatar(string battleTag, string ladderBattleTag)
        {
            return ServiceEndpoint.Url($"diablo3/{Uri.EscapeDataString(_region)}/profile/{Tag(battleTag)}/avatar?ladder={Tag(ladderBattleTag)}").AbsoluteUri;
        }

        public string GetCharacterPage(string battleTag)
        {
            return ServiceEndpoint.Url($"diablo3/{Uri.EscapeDataString(_region)}/profile/{Tag(battleTag)}/").AbsoluteUri;
        }

        /// <summary>A career path writes the tag's "#" as "-": "Name#1234" gives "Name-1234".</summary>
        private static string Tag(string battleTag) => Uri.EscapeDataString(battleTag.Replace('#', '-'));
    }
}
