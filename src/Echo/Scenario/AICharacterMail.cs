/*
 * Mail options: an on/off switch, a template URL and a sender override. Default turns mail off and
 * leaves both strings null.
 */
using System;

namespace Echo.Scenario
{
    [Serializable]
    public struct AICharacterMail
    {
        public bool enabled;
        public string templateUrl;
        public string customSender;


        public static AICharacterMail Default =>
            new AICharacterMail { enabled = false, templateUrl = null, customSender = null };
    }
}
