using Xunit;

public class RuntimeTests
{
    [Fact]
    public void DecimalSeparatorOptionsPickTheirCharacter()
    {
        Assert.Equal('.', Module1.GetDecimalSeparator((EDecimalSeparatorOption)1));
        Assert.Equal(',', Module1.GetDecimalSeparator((EDecimalSeparatorOption)2));
    }
}
