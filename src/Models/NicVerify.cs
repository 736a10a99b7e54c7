/*
 * A NicVerifyRow holds an adapter's identity, Bound flag, SlaveCount and note, plus a
 * NicVerifyStatus separating bound-without-slave from unbound, error and unknown.
 */
namespace DXApplication1.Models
{
    public enum NicVerifyStatus
    {
        Ok,
        BoundNoSlave,
        NotBound,
        Error,
        Unknown,
    }

    public sealed class NicVerifyRow
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Mac { get; set; }
        public string LinkStatus { get; set; }
        public bool Bound { get; set; }
        public int SlaveCount { get; set; }
        public string Note { get; set; }
        public NicVerifyStatus Status { get; set; }
    }
}
