// Stand-in for Sys.BusinessLayer.Info.SysSessions, the signed-in user's session: the web application sets it.
namespace Sys.BusinessLayer.Info
{
    public class SysSessions
    {
        public static int default_UserSysNo { get; set; }

        public static string default_UserName { get; set; }

        public static int login_UserSysNo { get; set; }

        public static string login_UserName { get; set; }

        public static string default_UnitNo { get; set; }
    }
}
