namespace Velsalio.Models
{
    /// <summary>
    /// A club as the launch monitor knows it: its type, the selector to send for a swing stick
    /// (virtualSel, 4-7) or for a real club (realSel, 0-3), and its club number (num).
    /// </summary>
    public class ClubInfo
    {
        public enum ClubType
        {
            putter,
            driver,
            wood3,
            wood5,
            iron4,
            iron5,
            iron6,
            iron7,
            iron8,
            iron9,
            P_Wedge,
            A_Wedge,
            S_Wedge
        }

        public ClubType clubType;
        public int num;
        public int realSel;
        public int virtualSel;

        public ClubInfo(ClubType clubType, int virtualSel, int realSel, int num)
        {
            this.clubType = clubType;
            this.virtualSel = virtualSel;
            this.realSel = realSel;
            this.num = num;
        }
    }
}
