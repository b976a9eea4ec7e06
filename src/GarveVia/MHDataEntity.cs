/*
 * A plain mutable record with no behaviour: every property has a public setter, so callers fill it
 * one field at a time. Nothing here checks, links or derives values between the fields.
 */
using Database.DTOs.ChannelGroupDTO;
using Database.DTOs.DayPartDTO;
using Database.DTOs.SpotDTO;
using Database.DTOs.TargetDTO;
using System;

namespace CampaignEditor.GarveVia
{
    public class MHDataEntity
    {
        public DateOnly Date { get; set; }
        /// <summary>
        /// Time is kept as a string rather than a time type, so any parsing or ordering is left to
        /// the code that reads it.
        /// </summary>
        public string Time { get; set; }
        public DateOnly WeekFrom { get; set; }
        public string Channel { get; set; }
        public ChannelGroupDTO ChannelGroup { get; set; }
        public string ChCoverage { get; set; }
        public SpotDTO Spot { get; set; }
        public string Spotname { get; set; }
        public DayPartDTO DayPart { get; set; }
        public TargetDTO BuyingTarget { get; set; }
        public decimal Cpp { get; set; }
        public decimal Grp1 { get; set; }
        public decimal Grp2 { get; set; }
        public decimal Grp3 { get; set; }
        public decimal GrpSale { get; set; }
        public decimal EqGRP1 { get; set; }
        public decimal EqGRP2 { get; set; }
        public decimal EqGRP3 { get; set; }
        public decimal EqGRPSale { get; set; }
        public decimal EUR { get; set; }
        public string Source {  get; set; }
    }
}
