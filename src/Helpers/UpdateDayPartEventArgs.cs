/*
 * Event data carrying day parts mapped to their time ranges, in the same dictionary shape that
 * BlockTimeToDayPartConverter accepts as its parameter.
 */
using Database.DTOs.DayPartDTO;
using Database.DTOs.DPTimeDTO;
using System.Collections.Generic;

namespace CampaignEditor.Helpers
{
    public class UpdateDayPartEventArgs
    {
        public Dictionary<DayPartDTO, List<DPTimeDTO>> DayPartsDict { get; private set; }


        public UpdateDayPartEventArgs(Dictionary<DayPartDTO,
            List<DPTimeDTO>> _dayPartsDict)
        {
            DayPartsDict = _dayPartsDict;
        }


    }
}
