namespace TALTALOR.PeripheralProxy
{
    /// <summary>
    /// Proxy of the auto focus sensor; WaferExchange holds it and calls no member of it.
    /// </summary>
    public class FocusSensorProxy
    {
    }
}
