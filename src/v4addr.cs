namespace IxneVio
{
    /// <summary>
    /// An IPv4 address held as the network-order uint of the route table.
    /// </summary>
    public struct v4addr
    {
        private readonly uint addr;

        public v4addr(uint networkOrder)
        {
            addr = networkOrder;
        }

        public override string ToString()
        {
            return (addr & 0xFF) + "." + ((addr >> 8) & 0xFF) + "." + ((addr >> 16) & 0xFF) + "." + (addr >> 24);
        }
    }
}
