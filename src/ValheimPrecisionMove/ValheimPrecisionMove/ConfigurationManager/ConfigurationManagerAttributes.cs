namespace ValheimPrecisionMove;

#pragma warning disable
// Used in GUI
public class ConfigurationManagerAttributes
{
    public int? Order;
}
