namespace Velsalio.Models
{
    /// <summary>
    /// A club as the launch monitor knows it: its type, its club number (num), and the selector to
    /// send for a real club (realSel) or for a swing stick (virtualSel).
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

        public ClubInfo(ClubType clubType, int num, int realSel, int virtualSel)
        {
            this.clubType = clubType;
            this.num = num;
            this.realSel = realSel;
            this.virtualSel = virtualSel;
        }
    }
}
