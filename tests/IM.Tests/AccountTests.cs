/*
 * Exercises the service's account handling through the fixture by posting accounts to TestAccount
 * and ServicePathAvailable. The tests check the HTTP status and the error code, title and message
 * in each answer, and one round-trips an Account through BinaryFormatter. The Collection attribute
 * keeps these tests from running in parallel with the other tests of the Service collection.
 */
namespace IM.Tests
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Net;
    using System.Runtime.Serialization.Formatters.Binary;
    using VALRITO.Models.Update;
    using VALRITO.Models.Update.Types;
    using Xunit;

    /// <summary>
    /// Account checks and operations run under an Account, with the advapi32.dll stand-in
    /// (stubs/advapi32) checking against the NTLM_USER_FILE credentials (IMTEST:imuser:ImPassword1).
    /// </summary>
    [Collection("Service")]
    public class AccountTests
    {
        #region Setup

        /// <summary>
        /// The expected error code string comes from this value, and so does the expected message,
        /// built through Win32Exception so it matches the platform's own text.
        /// </summary>
        private const int ERROR_LOGON_FAILURE = 1326;

        private readonly ServiceFixture _fixture;

        public AccountTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Every test uses the same user and only varies the password; an empty one gives the
        /// BadRequest case.
        /// </summary>
        private static Account Account(string password)
        {
            return new Account { Name = @"IMTEST\imuser", Password = password };
        }

        #endregion

        #region Tests

        [Fact]
        public void TestAccount_AccountFromTheCredentialsFileIsOk()
        {
            var result = _fixture.Post("TestAccount", Account("ImPassword1"));

            Assert.Equal(HttpStatusCode.OK, result.Status);
            Assert.True(result.Data<bool>());
        }

        [Fact]
        public void TestAccount_WrongPasswordFailsWithTheLogonFailure()
        {
            var result = _fixture.Post("TestAccount", Account("WrongPassword"));

            Assert.Equal(HttpStatusCode.InternalServerError, result.Status);
            Assert.Equal(ERROR_LOGON_FAILURE.ToString(), result.Body.Collection.Error.Code);
            Assert.Equal("Failed to login with account", result.Body.Collection.Error.Title);
            Assert.Equal(new Win32Exception(ERROR_LOGON_FAILURE).Message, result.Body.Collection.Error.Message);
        }

        [Fact]
        public void TestAccount_EmptyPasswordIsMissingParameter()
        {
            var result = _fixture.Post("TestAccount", Account(""));

            Assert.Equal(HttpStatusCode.BadRequest, result.Status);
            Assert.Equal("Missing parameter", result.Body.Collection.Error.Title);
        }

        [Fact]
        public void Account_BinarySerializedIsRestoredWithItsNameAndPassword()
        {
            // Name and Password are cast to string before comparing, so this checks that the
            // values survive the round trip rather than which object comes back.
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, Account("ImPassword1"));
                stream.Position = 0;

                var account = (Account)formatter.Deserialize(stream);

                Assert.Equal(@"IMTEST\imuser", (string)account.Name);
                Assert.Equal("ImPassword1", (string)account.Password);
            }
        }

        [Fact]
        public void Operation_RunsUnderAValidAccount_WrongPasswordAnswersTheLogonError()
        {
            var service = new WindowsService { Server = "localhost", Path = Path.GetTempPath(), Account = Account("ImPassword1") };
            // This first post with the right password shows the path check itself passes. The
            // later failure can then only come from the changed password.
            Assert.True(_fixture.Post("ServicePathAvailable", service).Data<bool>());

            service.Account = Account("WrongPassword");
            var result = _fixture.Post("ServicePathAvailable", service);

            Assert.Equal(HttpStatusCode.InternalServerError, result.Status);
            // Only the raw body is searched for the logon message here, not the structured error
            // fields the TestAccount tests read.
            Assert.Contains(new Win32Exception(ERROR_LOGON_FAILURE).Message, result.Raw);
        }

        #endregion
    }
}
