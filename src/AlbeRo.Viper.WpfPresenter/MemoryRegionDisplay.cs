/*
 * Plain data holder for one memory region: its name, byte length, start address, selection flag
 * and index.
 */
namespace AlbeRo.Viper.WpfPresenter
{
    public class MemoryRegionDisplay
    {
        public string Name { get; set; }
        public long ByteLength { get; set; }
        public long StartAddress { get; set; }
        public bool Selected { get; set; }
        public int RegionIndex { get; set; }
    }
}
