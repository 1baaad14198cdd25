/*
 * Enumerates three internal notification states.
 */
namespace TALTALOR.Logical.EX
{
    internal enum ExchangeNotificationState
    {
        /// <summary>
        /// Zero-valued member, so an unassigned field defaults to Unknow.
        /// </summary>
        Unknow,
        Idle,
        InTransit,
    }
}
