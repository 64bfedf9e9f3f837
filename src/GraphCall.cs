/*
 * A call whose bot data is read from each update's Data payload, and which hides the in-call
 * controls listed in Actions no matter what the base class allows.
 */
using System.Linq;
using Device.Graph.Client;
using Device.Graph.Telephony;
using UC.Common;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Extensions;
using UC.Common.Misc;

namespace Device.Graph
{
    public class GraphCall : Call
    {
        protected internal GraphCall(ITelephonyFeature parent, CallUpdateInfo info)
            : base(parent, info)
        {
            BotDataDto = info.Data.Cast<BotDataDto>();
        }

        public BotDataDto BotDataDto { get; private set; }

        /// <summary>
        /// Nine flags are cleared from whatever the base offers: mute, unmute, hold, resume, send
        /// digits, picture-in-picture, forward, transfer and conference.
        /// </summary>
        public override CallAction Actions =>
            base.Actions & ~CallAction.Mute & ~CallAction.UnMute & ~CallAction.Hold & ~CallAction.Resume & ~CallAction.SendDigits & ~CallAction.PictureInPicture
                & ~CallAction.Forward & ~CallAction.Transfer & ~CallAction.Conference;

        public override UpdateResult Update(CallUpdateInfo info)
        {
            var result = base.Update(info);

            // An update without Data keeps the previous BotDataDto instead of clearing it.
            if (info.Data != null)
            {
                BotDataDto = info.Data.Cast<BotDataDto>();
            }

            return result;
        }
    }
}
