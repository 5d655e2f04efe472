// Stand-in for ConnectorLib.JSON, the messages that the PriroTia app and a game plug-in exchange:
// JSON objects, serialised with Newtonsoft.Json, whose "type" says what each one is.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ConnectorLib.JSON
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MessageType
    {
        Start,
        Stop,
        Response,
        GameUpdate,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum EffectStatus
    {
        Success,
        Failure,
        Unavailable,
        Retry,
        Finished,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum GameState
    {
        Ready,
        Paused,
        Dead,
        Loading,
        NotInSession,
        FocusLost,
        Error,
    }

    /// <summary>From the app: start an effect, or stop the running one with this code.</summary>
    public class EffectRequest
    {
        public uint id;
        public MessageType type = MessageType.Start;
        public string code;
        /// <summary>Seconds a timed effect runs; absent for the effect's own length.</summary>
        public float? duration;
        public string viewer;
    }

    /// <summary>To the app: what became of the request with this id.</summary>
    public class EffectResponse
    {
        public uint id;
        public MessageType type = MessageType.Response;
        public EffectStatus status;
        public string message;

        public EffectResponse()
        {
        }

        public EffectResponse(uint id, EffectStatus status, string message = null)
        {
            this.id = id;
            this.status = status;
            this.message = message;
        }

        public static EffectResponse Retry(uint id, string message) => new EffectResponse(id, EffectStatus.Retry, message);
        public static EffectResponse Failure(uint id, string message) => new EffectResponse(id, EffectStatus.Failure, message);
        public static EffectResponse Unavailable(uint id, string message) => new EffectResponse(id, EffectStatus.Unavailable, message);
        public static EffectResponse Finished(uint id, string message = null) => new EffectResponse(id, EffectStatus.Finished, message);
    }

    /// <summary>To the app: the game's state, and why effects can't run in it.</summary>
    public class GameUpdate
    {
        public MessageType type = MessageType.GameUpdate;
        public GameState state;
        public string message;

        public GameUpdate(GameState state, string message = null)
        {
            this.state = state;
            this.message = message;
        }
    }
}
