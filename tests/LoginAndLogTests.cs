/*
 * Runs two checks against the shared service. The first checks that both managers' Login admits
 * callers in the Administrators or K2Administrators role and refuses everyone else. The second
 * checks that each Logger overload writes a matching line to AppServer.log in the scratch folder.
 * Credentials travel through ServiceFixture.SignIn, which sets the call context for later remote
 * calls, so the login test clears them at the end. The log test finds each expected line by its
 * message suffix rather than by its position, so other lines in the log do not disturb it.
 */
using System;
using System.IO;
using IxmeZo.Mseries.Security;
using IxmeZo.Utility.StorageUtility.StorageUtilSrv;
using Xunit;

namespace StorageUtilSrv.Tests
{
    [Collection("Service")]
    public class LoginAndLogTests
    {
        private readonly ServiceFixture m_service;

        public LoginAndLogTests(ServiceFixture service)
        {
            m_service = service;
        }

        [Fact]
        public void LoginAcceptsAdministratorsOrK2AdministratorsOnBothManagers()
        {
            // Both managers go through the same four sign-in cases. Each lambda fetches a fresh
            // proxy from the fixture on every call.
            Action[] logins = { () => m_service.FileSystemMgr.Login(), () => m_service.StorageMgr.Login() };
            try
            {
                foreach (Action login in logins)
                {
                    ServiceFixture.SignIn("admin", "BUILTIN\\Administrators");
                    login();
                    // The machine-local K2Administrators group is named with the machine name as
                    // its prefix, unlike the BUILTIN group above.
                    ServiceFixture.SignIn("operator", Environment.MachineName + "\\K2Administrators");
                    login();
                    ServiceFixture.SignIn("guest", "BUILTIN\\Users");
                    // A signed-in user in neither role is refused with NotInRoleException; with no
                    // credentials at all the call fails with AuthenticationException instead.
                    Assert.Throws<NotInRoleException>(login);
                    ServiceFixture.SignIn(null);
                    Assert.Throws<AuthenticationException>(login);
                }
            }
            finally
            {
                // Runs even when an assertion fails, so no identity is left in the call context
                // for later calls.
                ServiceFixture.SignIn(null);
            }
        }

        [Fact]
        public void EachLoggerCallWritesItsLineToTheAppServerLog()
        {
            Logger logger = m_service.Get<Logger>("Logger");
            // The source name set here must appear in every line, right after the StorageUtility
            // prefix checked below.
            logger.SetSource("LoggerTest");
            logger.LogError(5, "a.cs", 11, 3, "error with code");
            logger.LogWarning("b.cs", 12, 0, "warning at line");
            logger.LogDebug("c.cs", 13, 0, "debug at line");
            logger.LogInfo("d.cs", 14, 0, "info at line");
            logger.LogError("plain error");
            logger.LogError(7, "error code only");
            logger.LogWarning("plain warning");
            logger.LogDebug("plain debug");
            logger.LogInfo("plain info");

            string[] lines = File.ReadAllLines(Path.Combine(m_service.Scratch, "AppServer.log"));
            // Each row lists fragments the line must contain, and its last fragment is the message
            // suffix that locates the line. Calls without file, line or code show empty or zero
            // fields. LogInfo is expected as eStatusMsg, and a plain error carries the code
            // 8000ffff.
            string[][] expected =
            {
                new[] { "eErrorMsg", "00000005", "a.cs\t11\t3\terror with code" },
                new[] { "eWarningMsg", "b.cs\t12\t0\twarning at line" },
                new[] { "eDebugMsg", "c.cs\t13\t0\tdebug at line" },
                new[] { "eStatusMsg", "d.cs\t14\t0\tinfo at line" },
                new[] { "eErrorMsg", "8000ffff", "\t0\t0\tplain error" },
                new[] { "eErrorMsg", "00000007", "\t0\t0\terror code only" },
                new[] { "eWarningMsg", "\tplain warning" },
                new[] { "eDebugMsg", "\tplain debug" },
                new[] { "eStatusMsg", "\tplain info" },
            };
            foreach (string[] parts in expected)
            {
                string message = parts[parts.Length - 1];
                // Array.Find returns the first line ending with the message, or null, which the
                // next assertion rejects.
                string line = Array.Find(lines, l => l.EndsWith(message));
                Assert.NotNull(line);
                Assert.Contains("StorageUtility,LoggerTest,", line);
                foreach (string part in parts)
                {
                    Assert.Contains(part, line);
                }
            }
        }
    }
}
