/*
 * Enums naming a seal medium's state and a seal verdict.
 */
namespace Garlavex.EtherCAT.Ledger
{
    internal enum GraceSealMedia
    {
        Missing = 0,
        Ok = 1,
        Damaged = -1,
    }

    internal enum GraceSealVerdict { Fresh, Intact, Tampered }
}
