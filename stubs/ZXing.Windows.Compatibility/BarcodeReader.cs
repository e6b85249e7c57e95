// Stands in for BarcodeReader of the package ZXing.Net.Bindings.Windows.Compatibility, which is
// not served here. Decoding is handed on to ZXing.Net's BarcodeReaderGeneric.
namespace ZXing.Windows.Compatibility
{
    public class BarcodeReader : BarcodeReaderGeneric
    {
    }
}
