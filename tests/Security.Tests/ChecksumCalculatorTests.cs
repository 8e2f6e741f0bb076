using PasID;
using Xunit;

// PasID's check digit against the worked examples of ICAO Doc 9303 Part 3: digits, and letters with fillers.
public class ChecksumCalculatorTests
{
    [Theory]
    [InlineData("520727", 3)]
    [InlineData("AB2134<<<", 5)]
    public void CheckDigitsOfIcaoExamples(string field, int digit)
    {
        Assert.Equal(digit, new ChecksumCalculator().Checksum(field));
    }
}
