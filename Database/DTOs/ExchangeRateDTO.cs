/*
 * Exchange rate for one currency code starting at fromDate. A parameterless instance defaults to
 * EUR with a rate of 0.
 */
namespace Database.DTOs.ExchangeRateDTO
{
    public class ExchangeRateDTO
    {
        public ExchangeRateDTO() { }
        public ExchangeRateDTO(DateOnly fromDate, string currencyCode, decimal rate) { this.fromDate = fromDate; this.currencyCode = currencyCode; this.rate = rate; }
        public DateOnly fromDate { get; set; }
        public string currencyCode { get; set; } = "EUR";
        public decimal rate { get; set; }
    }
}
