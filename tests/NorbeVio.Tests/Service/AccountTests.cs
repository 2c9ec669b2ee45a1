/*
 * Account tests driven through ServiceHarness and its fake control plane. They cover sign-in
 * surviving a service restart, sign-out revoking the session, refused credentials, subscription
 * gating of devices and profiles, storage and revocation of the device identity, and access-token
 * refresh. Each test starts its own harness. ControlPlane records sessions and devices, and offers
 * switches such as MarkPaid and ExpireAccessTokens.
 */
using NorbeVio.Shared.Ipc;
using NorbeVio.Shared.Models;
using NorbeVio.Tests.Support;

namespace NorbeVio.Tests.Service;

[Collection(ServiceCollection.Name)]
public sealed class AccountTests
{
    /// <summary>
    /// LoginAsync() with no arguments signs in as this address, as the first test asserts.
    /// </summary>
    private const string Alice = "alice@example.test";

    [Fact]
    public async Task Sign_in_survives_a_restart_and_sign_out_revokes_the_session()
    {
        await using var harness = await ServiceHarness.StartAsync();

        var login = await harness.LoginAsync();
        // The account is read after a restart, so the session must persist in the data directory.
        await harness.StopServiceAsync();
        await harness.StartServiceAsync();
        var account = await harness.SendAsync(VpnCommandType.GetAccount);
        var logout = await harness.SendAsync(VpnCommandType.Logout);

        Assert.True(login.Success);
        Assert.Equal(Alice, login.Account!.Email);
        // A new, unpaid account signs in successfully but lands in SubscriptionInactive.
        Assert.Equal(AccountConnectionState.SubscriptionInactive, login.Account.State);
        Assert.False(login.Account.SubscriptionActive);
        Assert.Equal(Alice, account.Account!.Email);
        Assert.True(logout.Success);
        Assert.Equal(AccountConnectionState.LoggedOut, logout.Status.Account.State);
        // Sign-out revokes exactly one session at the control plane and deletes the stored session
        // file.
        Assert.Single(harness.ControlPlane.RevokedSessions);
        Assert.False(File.Exists(Path.Combine(harness.DataDirectory, "api-session.json.dpapi")));
    }

    /// <summary>
    /// A wrong password and an unknown email share one error code. An empty email or an empty
    /// password is refused as missing credentials.
    /// </summary>
    [Theory]
    [InlineData(Alice, "wrong-password", VpnErrorCodes.InvalidCredentials)]
    [InlineData("nobody@example.test", "alice-password-1", VpnErrorCodes.InvalidCredentials)]
    [InlineData("", "alice-password-1", VpnErrorCodes.CredentialsRequired)]
    [InlineData(Alice, "", VpnErrorCodes.CredentialsRequired)]
    public async Task A_refused_sign_in_says_why_and_stays_signed_out(string email, string password, string errorCode)
    {
        await using var harness = await ServiceHarness.StartAsync();

        var response = await harness.LoginAsync(email, password);

        Assert.False(response.Success);
        Assert.Equal(errorCode, response.ErrorCode);
        // A refused sign-in still reports a LoggedOut state.
        Assert.Equal(AccountConnectionState.LoggedOut, response.Status.Account.State);
    }

    [Fact]
    public async Task An_unpaid_account_is_refused_a_device_and_profile()
    {
        await using var harness = await ServiceHarness.StartAsync();
        await harness.LoginAsync();

        var register = await harness.SendAsync(VpnCommandType.RegisterDevice);
        // Provisioning needs a DeviceName, so the command is built by hand rather than through the
        // type-only helper.
        var provision = await harness.Client.SendAsync(new VpnCommand { Command = VpnCommandType.ProvisionVpnProfile, DeviceName = "laptop" });

        Assert.Equal(VpnErrorCodes.SubscriptionInactive, register.ErrorCode);
        Assert.Equal(VpnErrorCodes.SubscriptionInactive, provision.ErrorCode);
        Assert.Empty(harness.ControlPlane.Devices);
    }

    [Fact]
    public async Task A_paid_account_gets_a_protected_device_identity_and_can_revoke_it()
    {
        await using var harness = await ServiceHarness.StartAsync();
        // Marking the account paid before sign-in makes the login itself register a device; no
        // RegisterDevice command is sent.
        harness.ControlPlane.MarkPaid(Alice);

        var login = await harness.LoginAsync();
        var device = Assert.Single(harness.ControlPlane.Devices);
        var profile = await harness.SendAsync(VpnCommandType.GetVpnProfile);
        var identityFile = await File.ReadAllTextAsync(Path.Combine(harness.DataDirectory, "client-identity.json.dpapi"));
        var revoke = await harness.Client.SendAsync(new VpnCommand { Command = VpnCommandType.RevokeDevice });

        Assert.Equal(AccountConnectionState.Active, login.Account!.State);
        Assert.Equal(device.Id, Guid.Parse(profile.VpnProfile!.DeviceId));
        Assert.Equal(device.AssignedAddress, profile.VpnProfile.AssignedAddress);
        // The public key decodes to 32 bytes, and its base64 text does not appear in the stored
        // identity file.
        Assert.Equal(32, Convert.FromBase64String(device.PublicKey).Length);
        Assert.DoesNotContain(device.PublicKey, identityFile);
        Assert.True(revoke.Success);
        // Revocation keeps the device record with Revoked set, moves the state to MissingDevice
        // and deletes the identity file.
        Assert.True(Assert.Single(harness.ControlPlane.Devices).Revoked);
        Assert.Equal(AccountConnectionState.MissingDevice, revoke.Status.Account.State);
        Assert.False(File.Exists(Path.Combine(harness.DataDirectory, "client-identity.json.dpapi")));
    }

    [Fact]
    public async Task An_expired_access_token_is_refreshed_once_and_the_call_retried()
    {
        await using var harness = await ServiceHarness.StartAsync();
        harness.ControlPlane.MarkPaid(Alice);
        await harness.LoginAsync();

        // Expired tokens make the next call fail first. Its success shows that the service
        // refreshed the tokens and retried.
        harness.ControlPlane.ExpireAccessTokens();
        var profile = await harness.SendAsync(VpnCommandType.GetVpnProfile);

        Assert.True(profile.Success);
        Assert.NotNull(profile.VpnProfile);
    }
}
