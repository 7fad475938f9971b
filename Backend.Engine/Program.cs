using System;
using System.Security.Claims;
using System.Linq;
using Backend.Engine.Auth;
using Backend.Engine.Logging;
using Backend.Engine.Platform.Factory;
using Backend.Engine.Platform.FunctionFdc;
using BacnetDriver;
using Backend.Engine.Sys;
using Backend.Engine.Websocket;
using Backend.Engine.Api.SendGrid;
using Backend.Engine.Platform.Cloud.Reports;
using Shared.Database;
using Modbus;
using MQTTnet.AspNetCore;
using Microsoft.AspNetCore.Connections;
using Backend.Engine.Mqtt;
using Backend.Engine.Platform.CertGen;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Identity.Web;
using Microsoft.AspNetCore.Authorization;

public class Program
{
  static void Main(string[] args)
  {
    // Set thread pool size to ensure high parallelism
    // Used for websocket server
    ThreadPool.SetMinThreads(1000, 1000);

    // Wrap Console.Out with DateTimeTextWriter so every Console.WriteLine() gets a timestamp prefix
    Console.SetOut(new DateTimeTextWriter(Console.Out));

    // Detect development mode
    string environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "";
    bool isDevelopment = environment.Equals("development", StringComparison.InvariantCultureIgnoreCase);
    
    // Load the config dir
    string configDir = LoadConfig.LoadConfigFile();
    // No app found or selected: nothing to start
    if (string.IsNullOrEmpty(configDir))
      return;

    // Init app database
    using AppDb db = new AppDb(configDir + "/app.db");
    using HistoryDb historyDb = new HistoryDb(configDir + "/history.db");

    WebApplicationOptions builderOptions;
    if (!isDevelopment)
    {
      // Production mode - use configDir/UI
      string webRootPath = configDir + "/UI";
      Console.WriteLine("[App] Loading " + configDir.Split(new[] { '\\', '/' }).Last() + "...");
      builderOptions = new WebApplicationOptions
      {
          ContentRootPath = "",
          WebRootPath = webRootPath,
          EnvironmentName = "Production" // Explicitly set Production environment
      };
    }
    else
    {
      // Development mode - use wwwroot if it exists
      builderOptions = new WebApplicationOptions
      {
        WebRootPath = "wwwroot"
      };
    }

    var builder = WebApplication.CreateBuilder(builderOptions);

    // Configure logging to show warnings and above
    builder.Logging.ClearProviders();
    builder.Logging.AddConsole();
    builder.Logging.SetMinimumLevel(LogLevel.Warning);

    // Add database instances to the services
    builder.Services.AddSingleton(db);
    builder.Services.AddSingleton(historyDb);
    

    // Start sys-stat background service
    builder.Services.AddSingleton<SysStatusService>();
    builder.Services.AddHostedService(provider => provider.GetRequiredService<SysStatusService>());

    // Start save service
    // This is a background service that ensures all data is saved to the database properly.
    builder.Services.AddSingleton<SaveService>();
    builder.Services.AddHostedService(provider => provider.GetRequiredService<SaveService>());

    // Start security service
    builder.Services.AddSingleton<SecurityService>();
    builder.Services.AddHostedService(provider => provider.GetRequiredService<SecurityService>());

    // ! DEVICE REGISTRATION - serials and certificates for POST /register
    builder.Services.AddSingleton<ISerialGenerator, SerialGenerator>();
    builder.Services.AddSingleton<ICertificateSigner>(new CertificateSigner(configDir));

    // ! SENDGRID
    builder.Services.AddSingleton<SendGridService>();

    // ! REPORT SCHEDULER - Daily/Weekly/Monthly automated report emails
    builder.Services.AddSingleton<ReportSchedulerService>();
    builder.Services.AddHostedService(provider => provider.GetRequiredService<ReportSchedulerService>());



    // ! AUTHENTICATION
    // Check if we are on cloud server
    if (configDir.EndsWith("Cloud"))
    {
      builder.Services.AddAuthentication("OpenIdConnect")
          .AddMicrosoftIdentityWebApp(options =>
          {
              // Bind configuration directly from "AzureAd" section in appsettings.json
              builder.Configuration.GetSection("AzureAd").Bind(options);

              // Configure specific OpenID Connect settings
              options.ResponseType = "code";

              // Add the custom event handler for domain-based user registration
              options.Events.OnTokenValidated = async context =>
              {
                  string? oid = context.Principal?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
                  string? email = context.Principal?.FindFirst("preferred_username")?.Value
                                ?? context.Principal?.FindFirst(ClaimTypes.Email)?.Value;
                  string? name = context.Principal?.FindFirst("name")?.Value;

                  if (string.IsNullOrEmpty(oid) || string.IsNullOrEmpty(email))
                  {
                      context.Fail("Missing user information from Entra ID");
                      return;
                  }

                  // Extract domain from email
                  string? domain = email.Split('@').LastOrDefault()?.ToLowerInvariant();
                  if (string.IsNullOrEmpty(domain))
                  {
                      context.Fail("Invalid email format");
                      return;
                  }

                  var existingUser = db.GetEntraUser(oid);

                  string role, status;
                  if (existingUser != null)
                  {
                      db.UpdateEntraUserLogin(oid);
                      status = existingUser.Status;
                      role   = existingUser.Role;
                      Console.WriteLine($"[EntraAuth] Returning user '{email}' (status: {status})");
                  }
                  else
                  {
                      int domainId   = db.GetOrCreateDomain(domain);
                      bool isFirst   = !db.DomainHasUsers(domainId);
                      role           = isFirst ? "admin" : "member";
                      status         = isFirst ? "active" : "pending";
                      db.CreateEntraUser(oid, email, name, domainId, role, status);
                      Console.WriteLine($"[EntraAuth] New user '{email}' registered (domain: {domain}, role: {role}, status: {status})");
                  }

                  // Create a session token
                  string sessionToken = Guid.NewGuid().ToString();
                  
                  // Add session cookie (required for handshake)
                  context.HttpContext.Response.Cookies.Append("AuthSession", sessionToken, new CookieOptions
                  {
                      HttpOnly = true,
                      Secure = context.HttpContext.Request.IsHttps, // Only over HTTPS when signed in over HTTPS
                      SameSite = SameSiteMode.Lax,
                      Expires = DateTimeOffset.UtcNow.AddYears(1)
                  });

                  // Store the session in the database
                  string tokenData = $"entra:{email}:{status}";
                  db.StoreSession(sessionToken, tokenData, DateTime.UtcNow.AddYears(1));

                  await Task.CompletedTask;
              };
          }, configureCookieAuthenticationOptions: null, openIdConnectScheme: "OpenIdConnect", cookieScheme: "Cookies");

      
      builder.Services.AddAuthorization();
    }

    // ! DRIVERS
    builder.Services.AddSingleton<BacnetExport>();
    builder.Services.AddHostedService(provider => provider.GetRequiredService<BacnetExport>());

    builder.Services.AddSingleton<ModbusTcpExport>();
    builder.Services.AddHostedService(provider => provider.GetRequiredService<ModbusTcpExport>());

    builder.Services.AddSingleton<ModbusRtuImport>();
    builder.Services.AddHostedService(provider => provider.GetRequiredService<ModbusRtuImport>());



    // ! FUNCTION
    // Fire Damper Central Function
    if (configDir.EndsWith("FireDamperCentral"))
    {
      // Initialize the test report service as a singleton
      builder.Services.AddSingleton<FdcTestReportService>();

      // Initialize HardwareFunctionFdc as a singleton (needed by controllers)
      builder.Services.AddSingleton<HardwareFunctionFdc>();
      builder.Services.AddHostedService(provider => provider.GetRequiredService<HardwareFunctionFdc>());

    }

    // Init Factory Controller based on configuration
    if (configDir.EndsWith("Factory"))
    {
      // Raspberry Pi controller configuration
      builder.Services.AddSingleton<HardwareFactoryRpi>();
      builder.Services.AddHostedService(provider => provider.GetRequiredService<HardwareFactoryRpi>());
    }
    

    // Add controller services
    builder.Services.AddConnections();
    builder.Services.AddControllersWithViews();

    // Websocket service
    builder.Services.AddWebsocketHandler();

    // MQTT Service
    builder.Services.AddMqttServer();
    builder.Services.AddSingleton<ConsoleCaptureService>();

    // Load http port from database
    int httpPort = db.GetHttpPort() ?? 8080;

    // Bind the HTTP and MQTT ports
    builder.WebHost.ConfigureKestrel(kestrelOptions =>
    {
      if (!isDevelopment)
      {
        Console.WriteLine($"[App] Using HTTP Port {httpPort}");
        kestrelOptions.ListenAnyIP(httpPort);
      }
      else
      {
        Console.WriteLine($"[App] Using HTTP Port 8080 in development mode instead of {httpPort}.");
        kestrelOptions.ListenAnyIP(8080);
      }

      Console.WriteLine("[App] Using MQTT Port 1883");
      // Static MQTT port
      kestrelOptions.ListenAnyIP(1883, listenOptions =>
      {
        listenOptions.UseMqtt();
      });
    });
    

    
    // Configure HTTP request pipeline. The queue to execute.
    var webApp = builder.Build();

    // Resolve the console log capture service so it subscribes to Console.SetOut early.
    webApp.Services.GetRequiredService<ConsoleCaptureService>();

    // Middleware is executed in the order of app.Use____();
    // Routing first, so that authorization sees the endpoint's [Authorize].
    webApp.UseRouting();
    if (!configDir.EndsWith("FireDamperCentral")) {
      webApp.UseAuthentication();
      webApp.UseAuthorization();
    }

    // Websocket server
    webApp.UseWebsocketServer("/api");
    webApp.UseMqttServer("/mqtt");
    // On 404, serve index.html

    webApp.UseStaticFiles();
    webApp.UseRouting();
    webApp.MapControllerRoute(
      name: "default",
      pattern: "{controller}/{action=Index}/{id?}");
    webApp.MapFallbackToFile("index.html");

    // Add shutdown event handler
    webApp.Lifetime.ApplicationStopping.Register(() =>
    {
      Console.WriteLine("Application is shutting down...");
      webApp.ShutdownMqttServer();
      webApp.ShutdownWebsocketServer();
    });

    webApp.Run();
  }
}
