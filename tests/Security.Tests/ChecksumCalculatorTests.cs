using PasID;
using Xunit;

// PasID's check digit against the worked examples of ICAO Doc 9303: Part 3 (a date and a document
// number) and the TD3 and TD1 specimens of Parts 4 and 5 (fields and composite check digits).
public class ChecksumCalculatorTests
{
    [Theory]
    [InlineData("520727", 3)]
    [InlineData("AB2134<<<", 5)]
    [InlineData("L898902C3", 6)]
    [InlineData("ZE184226B<<<<<", 1)]
    [InlineData("L898902C36" + "7408122" + "1204159" + "ZE184226B<<<<<1", 0)]
    [InlineData("D231458907<<<<<<<<<<<<<<<" + "7408122" + "1204159" + "<<<<<<<<<<<", 6)]
    public void CheckDigitsOfIcaoExamples(string field, int digit)
    {
        Assert.Equal(digit, new ChecksumCalculator().Checksum(field));
    }
}
