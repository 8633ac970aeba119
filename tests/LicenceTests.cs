/*
 * Checks the licence, token and update calls of the wrapper where no licence is installed and the
 * licence server turns down every login. Each query is expected to refuse, give null, false or a
 * negative count, and leave its reason in getLastError. Files are written to the ImportTests
 * temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;
using static VelraDex.AssemblyCSharp.EvnoTec4UnityWrapper;

namespace EvnoTec.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void RefusesTheLicenceStatus()
        {
            Assert.False(checkLicense());
            Func<string>[] details = { getCurrentLicenseVersion, getCurrentLicenseStartDate, getCurrentLicenseEndDate, getCurrentLicenseCompany, getCurrentLicenseName, getCurrentLicenseEmail };
            Assert.All(details, detail => Assert.Null(detail()));
            // The last error is the one left by the detail queries just above.
            Assert.Equal("no licence is installed", getLastError());
            Assert.False(isFloatingLicense());
            // The host ID is expected to be the machine's DNS host name.
            Assert.Equal(Dns.GetHostName(), getHostID());
        }

        [Fact]
        public void WritesAnActivationRequestAndRefusesTheInstalls()
        {
            string request = Path.Combine(ImportTests.folder, "request.txt");
            Assert.Equal(0, generateActivationCode(request));
            Assert.Contains("host: " + getHostID(), File.ReadAllText(request));
            // The folder "absent" does not exist, so writing the request fails with a nonzero
            // code.
            Assert.NotEqual(0, generateActivationCode(Path.Combine(ImportTests.folder, "absent", "request.txt")));

            // The request file is fed back both as an activation code and as a licence, and both
            // must be refused.
            Assert.NotEqual(0, installActivationCode(request));
            Assert.Contains("not valid", getLastError());
            Assert.NotEqual(0, installLicense(request));
            Assert.NotEqual(0, installLicense(Path.Combine(ImportTests.folder, "absent.lic")));
            Assert.Contains("file not found", getLastError());
            Assert.NotEqual(0, generateDeactivationCode(Path.Combine(ImportTests.folder, "deactivation.txt")));
        }

        [Fact]
        public void ConfiguresTheLicenceServerThatRefusesEveryRequest()
        {
            string host;
            int port;
            // 65536 is one above the largest TCP port, 65535.
            Assert.False(configureLicenseServer("localhost", 65536));
            Assert.Contains("port 65536", getLastError());
            // An empty host is refused, and getLicenseServer then reports no server as stored.
            Assert.False(configureLicenseServer("", 27000));
            Assert.False(getLicenseServer(out host, out port));
            Assert.False(connectToLicenseServer("user", "password"));

            Assert.True(configureLicenseServer("localhost", 27000));
            Assert.True(getLicenseServer(out host, out port));
            Assert.Equal(("localhost", 27000), (host, port));
            Assert.False(connectToLicenseServer("user", "password"));
            Assert.Contains("turned down the login user", getLastError());
            // With no licences available, every query on index 0 gives null, a negative count or
            // false.
            Assert.Equal(0, availableLicensesCount());
            Assert.Null(licenseProduct(0));
            Assert.Null(licenseValidity(0));
            Assert.True(licenseCount(0) < 0);
            Assert.True(licenseInUse(0) < 0);
            Assert.False(licenseOnMachine(0));
            Assert.False(requestLicense("user", "password", 0));
            Assert.False(releaseLicense("user", "password", 0));
        }

        [Fact]
        public void ListsTokensOfWhichNoneIsValid()
        {
            int[] tokens = getTokens();
            Assert.All(tokens, token => Assert.False(string.IsNullOrEmpty(getTokenName(token))));
            Assert.All(tokens, token => Assert.False(isTokenValid(token)));
            // First throws if there is no mandatory token. A mandatory token counts as required
            // without being asked for.
            Assert.True(isTokenRequired(tokens.First(isMandatoryToken)));

            // An optional token is required only while it is in the wanted list.
            int optional = tokens.First(token => !isMandatoryToken(token));
            Assert.False(isTokenRequired(optional));
            Assert.True(addWantedToken(optional));
            Assert.True(isTokenRequired(optional));
            Assert.True(removeWantedToken(optional));
            Assert.False(isTokenRequired(optional));
            Assert.False(releaseToken(optional));

            // Id 999 is no token, so it has no name and cannot be wanted.
            Assert.Null(getTokenName(999));
            Assert.Equal("unknown token 999", getLastError());
            Assert.False(addWantedToken(999));
        }

        [Fact]
        public void FindsNoNewerVersionAndGivesTheLinks()
        {
            string version, link;
            // False means there is no newer version. The version given back is the current one.
            Assert.False(checkForUpdate(out version, out link, false));
            Assert.Equal(getVersion(), version);
            Assert.StartsWith("https://", link);
            Assert.StartsWith("https://", getProductDocumentationURL());
            Assert.NotEqual(getProductDocumentationURL(), getEvnoTecWebsiteURL());
        }
    }
}
