namespace Database.Repositories
{
    using Database.DTOs.CampaignDTO; using Database.DTOs.ChannelDTO; using Database.DTOs.ChannelGroupDTO; using Database.DTOs.ChannelTemplateDTO;
    using Database.DTOs.ClientDTO; using Database.DTOs.CmpVersionsDTO; using Database.DTOs.CPPValuesDTO; using Database.DTOs.ExchangeRateDTO;
    using Database.DTOs.TargetDTO; using Database.DTOs.TemplateGroupDTO; using Database.DTOs.UserClients; using Database.DTOs.UserSessionDTO;
    using Database.DTOs.UsrCmpPermissionsDTO; using Database.Entities;
    public interface IChannelTemplateRepository
    {
        Task<int> CreateChannelTemplate(CreateChannelTemplateDTO channelTemplateDTO);
        Task<ChannelTemplateDTO?> GetChannelTemplateById(int id);
        Task<IEnumerable<ChannelTemplateDTO>> GetAllChannelTemplates();
        Task<IEnumerable<ChannelTemplateDTO>> GetChannelTemplatesByName(string name);
        Task<ChannelTemplateDTO?> GetBestChannelTemplateByName(string name, DateOnly targetDate, string templatetype);
        Task<ChannelTemplateDTO?> GetBestChannelTemplateByChannel(int chid, DateOnly targetDate, string templatetype);
        Task<bool> UpdateChannelTemplate(UpdateChannelTemplateDTO channelTemplateDTO);
        Task<bool> DeleteChannelTemplate(int id);
    }
}
