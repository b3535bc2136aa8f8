// Stand-in for the program's hidden string table (ResourceLoader.ResourceTable). The real
// table is not part of this source; this one decodes nothing and returns the noncharacter
// U+FFFF for every id, which no content holds, so PrinterContent.GetByte finds no QR code or
// barcode marker and prints all content as text.
namespace ResourceLoader
{
    public static class ResourceTable
    {
        public static string UN9jOL69o6(int id)
        {
            return "\uFFFF";
        }
    }
}
