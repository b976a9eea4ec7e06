/*
 * Pairs one channel group with a fixed-length array of TRP values, one slot per day part, which
 * callers fill by index after construction.
 */
using Database.DTOs.ChannelGroupDTO;

namespace CampaignEditor.GarveVia
{
    public class MHDPEntity
    {
        public decimal[] TrpList { get; private set; }
        public ChannelGroupDTO ChGroup { get; }

        /// <summary>
        /// The array length is fixed here, so every later index must fall between 0 and
        /// numOfDayParts - 1.
        /// </summary>
        public MHDPEntity(ChannelGroupDTO chGroup, int numOfDayParts)
        {
            ChGroup = chGroup;
            TrpList = new decimal[numOfDayParts];
        }

        /// <summary>
        /// Overwrites the slot rather than adding to it; an index outside the array size set at
        /// construction throws.
        /// </summary>
        public void AddTrpForDayPart(decimal trp, int index)
        {
            TrpList[index] = trp;
        }
    }
}
