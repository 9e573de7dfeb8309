/*
 * Estimates the dollar cost of a request from its input and output counts, using per-million rates
 * chosen by vendor.
 */
namespace Navigator.Core;

public record Usage(Vendor Vendor, int Input, int Output)
{
    public decimal EstimatedUsd => Price(Vendor, Input, Output);

    public static decimal Price(Vendor vendor, int input, int output)
    {
        var (inputMillion, outputMillion) = vendor switch
        {
            Vendor.Gemini => (0.25m, 1.5m),
            Vendor.OpenAI => (0.4m, 1.6m),
            _ => (1m, 5m)
        };
        // Gemini with 1,000,000 input and 200,000 output costs 0.25 + 0.30 = 0.55.
        return (input * inputMillion + output * outputMillion) / 1_000_000m;
    }
}
