/*
 * Declares the Coupon and FileType enums; Coupon members carry explicit values, including -1.
 */
namespace VelveFen
{
    public enum Coupon
    {
        New_Download = 2,
        Re_Download = 3,
        No_Coupon = -1
    }

    
    public enum FileType
    {
        Case_Documents,
        Exhibits,
        Multimedia,
        Unset
    }
}
