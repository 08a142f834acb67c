/*
 * Plain data classes for the server's JSON replies and pushed messages; any field absent from the
 * JSON keeps its default, such as null, 0 or false.
 */
using System.Collections.Generic;

namespace ClassBroadcast
{
    // Field names are the server's JSON names, so JavaScriptSerializer maps them as they are.
    public class MessageDto
    {
        public long id;
        public string sender;
        public string content;
        public string msg_type;
        public string voice_file;
        public int voice_duration;
        public string tts_file;
        public int priority;
    }

    public class ActivateResp
    {
        public string device_code;
        public string device_token;
        public bool bound;
        public string room_name;
    }

    public class PullResp
    {
        /// <summary>
        /// Stays null if the reply has no messages key.
        /// </summary>
        public List<MessageDto> messages;
    }

    public class PendingBindsResp
    {
        public List<PendingBindItem> binds;
    }

    public class PendingBindItem
    {
        public int request_id;
        public string nickname;
        public string room_name;
    }
}
