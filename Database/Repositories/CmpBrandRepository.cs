/*
 * Reads the brands linked to one campaign by joining cmpbrand to brand on brbrand.
 */
using Dapper;
using Npgsql;

namespace Database.Repositories
{
    using Database.DTOs.BrandDTO;
    public class CmpBrandRepository : ICmpBrandRepository
    {
        private readonly NpgsqlDataSource _dataSource;
        public CmpBrandRepository(NpgsqlDataSource dataSource) { _dataSource = dataSource; }

        /// <summary>
        /// The brands the campaign advertises (cmpbrand), for the media-house workbook's Brand row.
        /// </summary>
        public async Task<IEnumerable<BrandDTO>> GetBrandsOfCampaign(int cmpid)
        {
            await using var connection = _dataSource.CreateConnection();
            // Results are sorted by brand name. A campaign with no links gives an empty list, and
            // a brand linked twice appears twice.
            return await connection.QueryAsync<BrandDTO>(
                "SELECT b.* FROM cmpbrand cb JOIN brand b ON b.brbrand = cb.brbrand WHERE cb.cmpid = @cmpid ORDER BY b.brand", new { cmpid });
        }
    }
}
