/*
 * Plain data holder for a version number, a build string and a change text.
 */
namespace VelveFen
{
    public class MyVersion
    {
        public int version { get; set; }
        public string build { get; set; }
        public string changes { get; set; }
    }
}
