/*
 * Holds one channel's overview totals: budget, several GRP, EqGRP, EqCPP and affinity groups, and
 * airing counts. The addition operator combines two rows field by field into a new row. This lets
 * totals be built up by repeatedly adding rows.
 */
using System;

namespace CampaignEditor.UserControls.ForecastGrids.VeltaLix;

public class ChannelOverviewRow
{
    /// <summary>
    /// Stays null when the constructor gets no channel, and ChannelName reads through it.
    /// </summary>
    private Database.DTOs.ChannelDTO.ChannelDTO _channel;
    /// <summary>
    /// A null argument leaves the field unset, so a row can be created first and given its channel
    /// later through the Channel property.
    /// </summary>
    public ChannelOverviewRow(Database.DTOs.ChannelDTO.ChannelDTO channel = null) 
    {
        if(channel is not null)
        {
            _channel = channel;
        }
    }

    public Database.DTOs.ChannelDTO.ChannelDTO Channel { get => _channel; set => _channel = value; }
    /// <summary>
    /// Trims the channel's chname on every read and returns the result without storing it.
    /// </summary>
    public string ChannelName { get => _channel.chname.Trim();}
    public decimal Budget { get; set; }
    public decimal BudgetP { get; set; }
    public decimal BudgetS { get; set; }
    public decimal EqCPP1 { get; set; }
    public decimal GRP1 { get; set; }
    public decimal GRP1P { get; set; }
    public decimal GRPS1 { get; set; }
    public decimal EqGRP1 { get; set; }
    public decimal EqGRP1P { get; set; }
    public decimal EqGRPS1 { get; set; }
    public decimal Affinity1 { get; set; }
    public decimal EqCPPSale { get; set; }
    public decimal GRPSale { get; set; }
    public decimal GRPSaleP { get; set; }
    public decimal GRPSSale { get; set; }
    public decimal EqGRPSale { get; set; }
    public decimal EqGRPSaleP { get; set; }
    public decimal EqGRPSSale { get; set; }
    public decimal AffinitySale { get; set; }
    public decimal EqCPP2 { get; set; }
    public decimal GRP2 { get; set; }
    public decimal GRP2P { get; set; }
    public decimal GRPS2 { get; set; }
    public decimal EqGRP2 { get; set; }
    public decimal EqGRP2P { get; set; }
    public decimal EqGRPS2 { get; set; }
    public decimal Affinity2 { get; set; }
    public decimal EqCPP3 { get; set; }
    public decimal GRP3 { get; set; }
    public decimal GRP3P { get; set; }
    public decimal GRPS3 { get; set; }
    public decimal EqGRP3 { get; set; }
    public decimal EqGRP3P { get; set; }
    public decimal EqGRPS3 { get; set; }
    public decimal Affinity3 { get; set; }
    /// <summary>
    /// Airings and AiringsP are whole counts, while AiringsS is a decimal like the other figures.
    /// </summary>
    public int Airings { get; set; }
    public int AiringsP { get; set; }
    public decimal AiringsS { get; set; }

    /// <summary>
    /// Adds every numeric property pairwise, including the EqCPP and Affinity fields. For example,
    /// Budget 100 plus 50 gives 150, and Airings 3 plus 4 gives 7. A null operand throws
    /// ArgumentNullException before anything is summed.
    /// </summary>
    public static ChannelOverviewRow operator +(ChannelOverviewRow a, ChannelOverviewRow b)
    {
        if (a == null || b == null)
        {
            throw new ArgumentNullException("Cannot add null ChannelOverviewRow.");
        }

        // The result takes the left operand's channel, and the right operand's channel is dropped.
        return new ChannelOverviewRow(a.Channel)
        {
            Budget = a.Budget + b.Budget,
            BudgetP = a.BudgetP + b.BudgetP,
            BudgetS = a.BudgetS + b.BudgetS,
            EqCPP1 = a.EqCPP1 + b.EqCPP1,
            GRP1 = a.GRP1 + b.GRP1,
            GRP1P = a.GRP1P + b.GRP1P,
            GRPS1 = a.GRPS1 + b.GRPS1,
            EqGRP1 = a.EqGRP1 + b.EqGRP1,
            EqGRP1P = a.EqGRP1P + b.EqGRP1P,
            EqGRPS1 = a.EqGRPS1 + b.EqGRPS1,
            Affinity1 = a.Affinity1 + b.Affinity1,
            EqCPPSale = a.EqCPPSale + b.EqCPPSale,
            GRPSale = a.GRPSale + b.GRPSale,
            GRPSaleP = a.GRPSaleP + b.GRPSaleP,
            GRPSSale = a.GRPSSale + b.GRPSSale,
            EqGRPSale = a.EqGRPSale + b.EqGRPSale,
            EqGRPSaleP = a.EqGRPSaleP + b.EqGRPSaleP,
            EqGRPSSale = a.EqGRPSSale + b.EqGRPSSale,
            AffinitySale = a.AffinitySale + b.AffinitySale,
            EqCPP2 = a.EqCPP2 + b.EqCPP2,
            GRP2 = a.GRP2 + b.GRP2,
            GRP2P = a.GRP2P + b.GRP2P,
            GRPS2 = a.GRPS2 + b.GRPS2,
            EqGRP2 = a.EqGRP2 + b.EqGRP2,
            EqGRP2P = a.EqGRP2P + b.EqGRP2P,
            EqGRPS2 = a.EqGRPS2 + b.EqGRPS2,
            Affinity2 = a.Affinity2 + b.Affinity2,
            EqCPP3 = a.EqCPP3 + b.EqCPP3,
            GRP3 = a.GRP3 + b.GRP3,
            GRP3P = a.GRP3P + b.GRP3P,
            GRPS3 = a.GRPS3 + b.GRPS3,
           EqGRP3 = a.EqGRP3 + b.EqGRP3,
            EqGRP3P = a.EqGRP3P + b.EqGRP3P,
            EqGRPS3 = a.EqGRPS3 + b.EqGRPS3,
            Affinity3 = a.Affinity3 + b.Affinity3,
            Airings = a.Airings + b.Airings,
            AiringsP = a.AiringsP + b.AiringsP,
            AiringsS = a.AiringsS + b.AiringsS
        };
    }
}
