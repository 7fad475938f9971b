/*
 * Builds and starts the web host. It sets up logging, singletons and hosted services, cookie
 * sign-in with OpenID Connect challenges, a role policy, Razor Pages and SignalR, and then maps
 * the login, logout and hub endpoints. Before app.Run, startup work runs in a fixed order: gate
 * setup, a background update check, creating TestLogic and loading test schedules, then creating
 * HubController and registering it with MessageDispatcher. HubController handles topics routed to
 * it (user info requests, spec sheet orders, RS485 speed and update start) and answers a single
 * websocket client on RequestResponse/<serial>/<requestId>.
 */
using System.Text.Json;
using Backend;
using Backend.Engine;
using Backend.Engine.BackgroundServices;
using Backend.Engine.Communication;
using Backend.Engine.Communication.Modbus;
using Backend.Engine.Platform.Com;
using Backend.Engine.Platform.FunctionFdc;
using Backend.Engine.Platform.Gpio;
using Backend.Engine.Platform.Network;
using Backend.Engine.Platform.Wlan;
using Backend.Hubs;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.Identity.Web;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using MQTTnet.Server;
using Shared.Database;
using Shared.Email;
using Shared.Messages;


var builder = WebApplication.CreateBuilder(args);

#region Logging


builder.Services.AddAuthorization();
builder.Services.AddLogging(logging =>
{
    logging.SetMinimumLevel(LogLevel.Information);
    logging.AddConsole();
    logging.AddFile("logs/app.log");  // Add this line for file logging

});

#endregion

builder.Services.Configure<KeycloakEmailOptions>(
    builder.Configuration.GetSection(KeycloakEmailOptions.SectionName));

builder.Services.AddScoped<IKeycloakEmailService, KeycloakEmailService>();
builder.Services.AddSingleton<SpecSheetOrderStore>();
builder.Services.AddSingleton<MessageDispatcher>();
builder.Services.AddSingleton<IGate, Gate>();
builder.Services.AddSingleton<IWlan, Wlan>();
// Slave id 1 and 9600 baud are fixed here; a later SerialSpeed message changes speed through
// ComDriver instead.
builder.Services.AddSingleton(_ => new ModbusService(slaveId: 1, baudRate: 9600));
builder.Services.AddSingleton<ModbusCloudLink>(sp =>
{
    var db = sp.GetRequiredService<AppDb>();
    return new ModbusCloudLink(db);
});
builder.Services.AddSingleton<ComDriver>();
builder.Services.AddHostedService<DataSyncService>();
builder.Services.AddHostedService<AlarmService>();
builder.Services.AddHostedService<DataArchivService>();


builder.Services.AddSingleton<AlarmService>(sp =>
{
    var db = sp.GetRequiredService<AppDb>();
    return new AlarmService(db);
});

// Resolved from the container, so ActionService works with the same ComDriver singleton that
// Program uses below.
builder.Services.AddHostedService<ActionService>(sp=>
{
    var db = sp.GetRequiredService<AppDb>();
    var comDriver = sp.GetRequiredService<ComDriver>();
    return new ActionService(db,comDriver.computer, comDriver);
});

builder.Services.AddSingleton<MqttServer>();
// AppDb needs the MqttServer singleton, so the services, TestLogic and HubController all share one
// DB and one broker.
builder.Services.AddSingleton<AppDb>(sp => {
    var mqtt = sp.GetRequiredService<MqttServer>();
    var logger = sp.GetRequiredService<ILogger<AppDb>>();
    return new AppDb(mqtt, logger);
});

// Also used to build the role names of the AdminEditor policy.
var clientId = "<client-id>";

builder.Services.AddAuthentication(options =>
    {
        // Signed in with the cookie; the OpenID Connect scheme only challenges
        options.DefaultScheme = CookieAuthenticationDefaults.AuthenticationScheme;
        options.DefaultChallengeScheme = OpenIdConnectDefaults.AuthenticationScheme;
    })
    .AddCookie(options =>
    {
        options.ExpireTimeSpan = TimeSpan.FromDays(90);
        // With sliding expiration the cookie is reissued on requests once more than half of the 90
        // days has passed, so active users stay signed in.
        options.SlidingExpiration = true;
        options.Cookie.HttpOnly = true;
        options.Cookie.SameSite = SameSiteMode.None;

        // API paths get a bare 401 instead of a redirect to the sign-in page, so script callers
        // can detect the failure; all other paths are redirected as usual.
        options.Events.OnRedirectToLogin = context =>
        {
            if (context.Request.Path.StartsWithSegments("/api"))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return Task.CompletedTask;
            }

            context.Response.Redirect(context.RedirectUri);
            return Task.CompletedTask;
        };
    })
    .AddOpenIdConnect(OpenIdConnectDefaults.AuthenticationScheme, options =>
    {
        options.Authority = "https://idm.vendor.example/hmac111/backend";
        options.ClientId = clientId;
        options.ClientSecret = "<client-secret>";

        // Authorization code flow; SaveTokens keeps the returned tokens in the authentication
        // properties stored in the cookie.
        options.ResponseType = OpenIdConnectResponseType.Code;
        options.SaveTokens = true;
        options.RequireHttpsMetadata = false; // für http Anfragen - kann weg, falls SSL da xD.

        options.GetClaimsFromUserInfoEndpoint = true;

        // When the challenge comes from the access-denied page, a redirect to a fixed external
        // page is set instead of the identity provider's sign-in.
        options.Events.OnRedirectToIdentityProvider = context =>
        {
            if (context.Request.Path.StartsWithSegments("/Account/AccessDenied"))
                context.Response.Redirect("https://box.vendor.example/hmac111");

            return Task.CompletedTask;
        };
        
    });

builder.Services.AddAuthorization(options =>
{
    // The policy is met by either role, and each role name is the client id, "#", and the role.
    options.AddPolicy("AdminEditor", policy =>
        policy.RequireRole(clientId + "#Admin",clientId + "#AdminEditor"));

});
builder.Services.AddRazorPages();

// PostConfigure runs after AddCookie's own setup, so this access-denied handler is the one in
// effect: denied requests land on the zones page.
builder.Services.PostConfigure<CookieAuthenticationOptions>(CookieAuthenticationDefaults.AuthenticationScheme,
    options =>
    {
        options.Events.OnRedirectToAccessDenied = context =>
        {
            context.Response.Redirect("/Engine/Manager/Zones");
            return Task.CompletedTask;
        };
    });

builder.Services.AddHttpClient();
builder.Services.AddHttpContextAccessor();

builder.Services.AddSignalR();
builder.Services.AddSignalR(options =>
{
    // 10 * 1024 * 1024 = 10,485,760 bytes per incoming hub message.
    options.MaximumReceiveMessageSize = 10 * 1024 * 1024; // Set maximum message size to 10 MB
});

var app = builder.Build();

// HSTS headers are sent only outside the Development environment.
if (!app.Environment.IsDevelopment())
{
    app.UseHsts();
}

app.UseStaticFiles();

app.MapGet("/login", async (HttpContext ctx, string? returnUrl) =>
{
    // Only a local URL on this site (the framework's check); any other address goes to "/"
    var returnPath = Microsoft.AspNetCore.Http.HttpResults.RedirectHttpResult.IsLocalUrl(returnUrl) ? returnUrl! : "/";

    // Starts the OpenID Connect sign-in; after it the cookie scheme signs the user in and the
    // browser returns to returnPath.
    await ctx.ChallengeAsync(OpenIdConnectDefaults.AuthenticationScheme, new AuthenticationProperties
    {
        RedirectUri = returnPath
    });
});

app.MapHub<UpdateHub>("/updateHub", options =>
{
    // Only WebSockets and long polling are offered; Server-Sent Events is left out.
    options.Transports =
        HttpTransportType.WebSockets |
        HttpTransportType.LongPolling;
});

app.MapGet("/logout", async (IConfiguration config, HttpContext ctx) =>
{
    var section = config.GetSection("OpenIdConnect:Development");
    var clientId = section["ClientId"];
    // The first call signs out of the default cookie scheme, and the second out of OpenID Connect.
    // The redirect then ends the provider session, using authority and client id from the
    // OpenIdConnect:Development config section.
    await ctx.SignOutAsync();
    await ctx.SignOutAsync(OpenIdConnectDefaults.AuthenticationScheme);
    return Results.Redirect(section["Authority"] + "/logout?redirect_uri=https://box.vendor.example/&client_id=" + 
        clientId);
});

#region Start communication on Startup

IGate gate = app.Services.GetRequiredService<IGate>();
await Task.Delay(500);
// Gate setup finishes before anything below runs.
await gate.Setup();

AppDb db = app.Services.GetRequiredService<AppDb>();
var uploadService = new UpdateService(app.Services.GetRequiredService<MqttServer>());
// The update check runs in the background and startup does not wait for it.
_ = Task.Run(async () =>
{
    
    await uploadService.CheckForUpdatesAsync();
});

ComDriver comDriver = app.Services.GetRequiredService<ComDriver>();
ModbusCloudLink comlink = app.Services.GetRequiredService<ModbusCloudLink>();

TestLogic testLogic = new TestLogic(db, app.Services.GetRequiredService<MqttServer>());
// Awaited so every zone trigger exists before the app starts serving requests.
await testLogic.CheckSchedule();

IKeycloakEmailService keycloakEmailService = app.Services.GetRequiredService<IKeycloakEmailService>();
SpecSheetOrderStore specSheetOrderStore = app.Services.GetRequiredService<SpecSheetOrderStore>();
// The device serial comes from ComDriver and forms part of every reply topic HubController sends.
HubController hubController = new HubController(db,comDriver.computer.SN,  uploadService,
    specSheetOrderStore, keycloakEmailService);


MessageDispatcher messageDispatcher = app.Services.GetRequiredService<MessageDispatcher>();
// Registration happens before Initialize, which then receives the same dispatcher.
messageDispatcher.RegisterMessageManager(hubController);
await Task.Delay(100);
hubController.Initialize(messageDispatcher);

// Blocks until the host shuts down, so code placed after it only runs at shutdown.
app.Run();
#endregion

/// <summary>
/// Receives topic messages through MessageManager, dispatches on the topic segments, and answers on
/// RequestResponse/&lt;serial&gt;/&lt;requestId&gt; to the websocket client named in the request.
/// </summary>
public class HubController : MessageManager
{

  

    private AppDb Db { get; }
    private string SerialNumber { get; }

    private UpdateService UpdateService { get; }

    /// <summary>
    /// Shared by the user info and spec sheet branches. While one request is being answered, any
    /// other such request that arrives is dropped, not queued.
    /// </summary>
    private bool _AlreadySendingDetails = false;
    private SpecSheetOrderStore SpecSheetOrderStore {get;}
    private IKeycloakEmailService KeycloakEmailService {get;}
    public HubController(AppDb db,string serialNumber, UpdateService updateService, SpecSheetOrderStore specSheetOrderStore, IKeycloakEmailService keycloakEmailService)
    {
        Db = db;
        SerialNumber = serialNumber;
        UpdateService = updateService;
        SpecSheetOrderStore = specSheetOrderStore;
        KeycloakEmailService = keycloakEmailService;

    }
    /// <summary>
    /// Serves as both request and reply: a request fills the RequestId and WebSocket fields, and
    /// the reply fills RequestId and the company fields, leaving the WebSocket fields null.
    /// </summary>
    public class UserInfoMessage
    {
        public string? RequestId { get; set; }
        public string? WebSocketId { get; set; }
        public string? WebSocketUsername { get; set; }
        public string? Address { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
    }
    public class SpecSheetOrderMessage
    {
        public bool? Ok { get; set; }
        /// <summary>
        /// Whole days since the Unix epoch, as computed in the SpecSheetOrder branch.
        /// </summary>
        public int? OrderDate{ get; set; }
    }

    public class SpecSheetOrderRequest
    {
        public string? RequestId { get; set; }
        public string? WebSocketId { get; set; }
        public string? WebSocketUsername { get; set; }
        public string? ZonesJson { get; set; }
    }

    public override async Task RecieveMessage(string topic, string payload)
    {
        // Empty segments are dropped, so "/Settings//Rs485" splits like "Settings/Rs485"; each
        // branch indexes segments by position.
        var splits = topic.Split('/', StringSplitOptions.RemoveEmptyEntries);
        switch (splits[0])
        {
            #region Installers

            case "Installers":
                switch (splits[1])
                {
                    case "Users":
                        // For Installers/Users/<x>/Info the fourth segment selects the action.
                        switch (splits[3])
                        {
                            case "Info":
                                if (!_AlreadySendingDetails)
                                {
                                    _AlreadySendingDetails = true;
                                    var request = JsonSerializer.Deserialize<UserInfoMessage>(payload);
                                    // An incomplete request is logged and then falls through to
                                    // clearing the busy flag.
                                    if (request == null || request.RequestId == null || request.WebSocketId == null ||
                                        request.WebSocketUsername == null)
                                    {
                                        Console.WriteLine("RequestId is null");
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // Address and name are read from the device's own
                                            // Company subtree in the DB.
                                            var userInfo = new UserInfoMessage()
                                            {
                                                RequestId = request.RequestId,
                                                Address = Db.Get("Devices/" + SerialNumber + "/Company/Address"),
                                                FirstName = Db.Get("Devices/" + SerialNumber + "/Company/FirstName"),
                                                LastName = Db.Get("Devices/" + SerialNumber + "/Company/LastName")
                                            };
                                            var message = JsonSerializer.Serialize(userInfo);
                                            var clientDetails = new WebSocketClientDetails(request.WebSocketId);
                                            var answer = new MessageDispatcher.WebSocketClientTopic
                                            {
                                                Topic = $"RequestResponse/{SerialNumber}/{request.RequestId}",
                                                Client = clientDetails,
                                                User = new ApiCore.ApiUser()
                                                {
                                                    IssuerPath = "hmac111/backend",
                                                    Name = request.WebSocketUsername ?? ""
                                                }
                                            };

                                            // This timeout of 300 ms is necesarry becaus else, the notification would
                                            // arrive before websocket package arrived properly at the 
                                            // User-Section
                                            await Task.Delay(300);
                                            await SendMessageToClient(message, answer);
                                        }
                                        catch (Exception ex)
                                        {
                                            Console.WriteLine($"ERROR: {ex}");

                                        }

                                    }

                                    // Reached after success, after invalid input and after a
                                    // caught exception alike, so the flag cannot stay set.
                                    _AlreadySendingDetails = false;

                                }

                                break;
                        }


                        break;

                }

                break;
            #endregion
            // The when clause means other Backend topics match no case and are ignored.
            case "Backend" when splits[1] == "General":
                // Backend/General/SpecSheetOrder, as subscribed below
                switch (splits[2])
                {

                    case "SpecSheetOrder":
                        if (!_AlreadySendingDetails)
                        {
                            _AlreadySendingDetails = true;
                            var request = JsonSerializer.Deserialize<SpecSheetOrderRequest>(payload);
                            if (request == null || request.RequestId == null || request.WebSocketId == null ||
                                request.WebSocketUsername == null || String.IsNullOrEmpty(request.ZonesJson))
                            {
                                Console.WriteLine("RequestId or Zones are null");
                            }
                            else
                            {
                                try
                                {
                                    DateTime date = DateTime.Now;
                                    // The cast truncates, so an order placed 10.5 days after the
                                    // epoch gives 10; DateTime.Now is local time.
                                    int age = (int)((date - new DateTime(1970, 1, 1)).TotalDays);
                                    var userInfo = new SpecSheetOrderMessage()
                                    {
                                        Ok = true,
                                        OrderDate = age
                                    };
                                    var message = JsonSerializer.Serialize(userInfo);
                                    var clientDetails = new WebSocketClientDetails(request.WebSocketId);
                                    var answer = new MessageDispatcher.WebSocketClientTopic
                                    {
                                        Topic = $"RequestResponse/{SerialNumber}/{request.RequestId}",
                                        Client = clientDetails,
                                        User = new ApiCore.ApiUser()
                                        {
                                            IssuerPath = "hmac111/backend",
                                            Name = request.WebSocketUsername ?? ""
                                        }
                                    };

                                    // This timeout of 300 ms is necesarry becaus else, the notification would
                                    // arrive before websocket package arrived properly at the 
                                    // User-Section
                                    await Task.Delay(300);
                                    // The reply reporting Ok = true is sent before the order is
                                    // stored and mailed, so a later failure is only logged and the
                                    // client is not told.
                                    await SendMessageToClient(message, answer);
                                    
                                    // Stored under the lower-cased user name with the title "Spec
                                    // Sheet" and the zones JSON. Its id is then loaded by the
                                    // email service to build the admin review text that is mailed.
                                    var specSheetOrder = await SpecSheetOrderStore.StoreAsync(
                                        request.WebSocketUsername.ToLower() ?? "",
                                        "Spec Sheet",
                                        request.ZonesJson
                                    );

                                    await KeycloakEmailService.LoadStoredSpecSheetOrderAsync(specSheetOrder.Id);

                                    var specSheetOrderStored = KeycloakEmailService.GetAdminSpecSheetReviewText();

                                     await KeycloakEmailService.SendToAdminAsync(specSheetOrderStored);

                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine($"ERROR: {ex}");

                                }

                            }

                            _AlreadySendingDetails = false;

                        }

                        break;
                }
                break;
            case "Settings":
                switch (splits[1])
                {
                    case "Rs485":
                        switch (splits[2])
                        {
                            case "SerialSpeed":
                                // A payload that does not parse as an integer falls back to 9600
                                // baud.
                                var speed = int.TryParse(payload, out var result) ? result : 9600;
                                
                                ComDriver comDriver = Program.ServicesProvider().GetRequiredService<ComDriver>();
                                
                                await comDriver.ChangeModbusConfig(speed);
                                break;

                        }

                        break;
                    case "Updates":

                        switch (splits[2])
                        {
                            case "StartUpdate":
                                // The returned task is not awaited, so this handler returns while
                                // the update continues.
                                UpdateService.RunUpdateAsync();
                                break;
                        }

                        break;
                }
                break;
        }
    }

    public async Task Join()
    {
        // Each subscription feeds a branch of RecieveMessage; "#" covers every subtopic under
        // Installers/Users, including the Info requests.
        await SubscribeToTopic("Installers/+/Company");
        await SubscribeToTopic("Installers/Users/#");
        await SubscribeToTopic("Settings/Rs485/SerialSpeed");
        await SubscribeToTopic("Settings/Updates/StartUpdate");
        await SubscribeToTopic("Backend/General/SpecSheetOrder");
    }

    public async Task LeaveAll()
    {
        // Drops every subscription this manager holds.
        await UnsubscribeFromAllTopics();
    }

}
