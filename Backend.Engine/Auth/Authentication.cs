/*
 * Handles cookie-based sign-in for local accounts and for an external OpenIdConnect sign-in, and
 * turns a live session into a signed token. Both paths create a random GUID session id, store it
 * with the user id for one year through AppDb, and put it in the AuthSession cookie. GetToken
 * later reads that cookie back, maps it to the user id and signs a token whose subject is that
 * user id. Local logins and token requests ask SecurityService about the client IP first and
 * report failures and successes to it, so repeated failures from one address lead to 429 replies.
 */
using System;
using System.Data;
using System.Security.Claims;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;

namespace Backend.Engine.Auth
{
    /// <summary>
    /// Local login, token issue and logout under api/auth, sharing one session store and one per-IP
    /// lockout tracker.
    /// </summary>
    [ApiController]
    [Route("api/auth")]
    public class Authentication : ControllerBase
    {
        private readonly IConfiguration _config;
        private readonly Shared.Database.AppDb _appDb;
        private readonly SecurityService _securityService;

        /// <summary>
        /// Bound from the JSON body through its constructor; either value can still arrive null
        /// when the field is missing, which Login checks before use.
        /// </summary>
        public class LoginRequest
        {
            public LoginRequest(string username, string password)
            {
                Username = username;
                Password = password;
            }

            public string Username { get; }

            public string Password { get; }
        }

        public Authentication(IConfiguration config, Shared.Database.AppDb appDb, SecurityService securityService )
        {
            _config = config;
            _appDb = appDb;
            _securityService = securityService;
        }

        /// <summary>
        /// Order matters: the lockout check runs before any password work, and only failures are
        /// counted. An empty stored hash is handled like a wrong password, and both give the same
        /// "Invalid credentials" reply.
        /// </summary>
        [HttpPost("login")]
        public IActionResult Login([FromBody] LoginRequest req)
        {
            // Identify user by ip
            string ipAddress = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";

            // Check if user is locked
            if (_securityService.IsUserLockedOut(ipAddress))
            {
                return StatusCode(429, "Too many failed attempts. Try again later.");
            }

            // go through database
            if (req.Username is not null)
            {
                string requestedHash = _appDb.GetHashForSubject(req.Username);
                
                // If request password does not return the same hash as identified. Throw error
                if (req.Password is null || requestedHash == "" || !Shared.Database.AppDb.VerifyPassword(req.Password, requestedHash))
                {
                    // Any earlier session cookie in the browser is overwritten with an expired
                    // one, so a failed login also signs the browser out; the stored session row is
                    // not touched.
                    Response.Cookies.Append("AuthSession", "remove", GiveExpiredCookieOptions());
                    _securityService.UserRegisterFailure(ipAddress); // Register Failures only!
                    
                    return Unauthorized("Invalid credentials");
                }
            } 
            // No username provided
            else 
            {
                // A missing username still counts as a failure for the IP, with its own "Invalid
                // request" message.
                Response.Cookies.Append("AuthSession", "remove", GiveExpiredCookieOptions());
                _securityService.UserRegisterFailure(ipAddress); // Register Failures only!
                
                return Unauthorized("Invalid request");
            }

            // Create session id
            var sessionId = Guid.NewGuid().ToString();

            // Send cookie to client
            Response.Cookies.Append("AuthSession", sessionId, new CookieOptions
            {
                HttpOnly = true,
                Secure = Request.IsHttps,
                SameSite = SameSiteMode.Lax,
                Expires = DateTimeOffset.UtcNow.AddYears(1)
            });

            // Create Session over 1 year, database entry
            _appDb.StoreSession(sessionId, req.Username, DateTime.UtcNow.AddYears(1));

            // Assert & clear for the given IP for success
            _securityService.UserRegisterSuccess(ipAddress);

            // No token is returned here; GET api/auth/token issues it from the cookie set above.
            return Ok();
        }

        /// <summary>
        /// A past expiry makes the browser drop AuthSession. Unlike the login cookie, whose Secure
        /// flag follows Request.IsHttps, Secure is always true here.
        /// </summary>
        private static CookieOptions GiveExpiredCookieOptions()
        {
            return new CookieOptions
                {
                    HttpOnly = true,
                    Secure = true,
                    SameSite = SameSiteMode.Lax,
                    Expires = DateTimeOffset.UtcNow.AddYears(-1)
                };
        }

        /// <summary>
        /// A request with no cookie gets 401 without counting as a failure; only a cookie that maps
        /// to no stored session adds to the IP's failure count.
        /// </summary>
        [HttpGet("token")]
        public IActionResult GetToken()
        {
            string ipAddress = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";

            // Check if user is locked
            if (_securityService.IsUserLockedOut(ipAddress))
            {
                return StatusCode(429, "Too many failed attempts. Try again later.");
            }


            if (!Request.Cookies.TryGetValue("AuthSession", out var sessionId))
            {
                return Unauthorized();
            }

            // Null is the only value treated as an invalid session; any other string is taken as
            // the user id.
            string userId = _appDb.GetUserFromSession(sessionId);

            if (userId is null)
            {
                _securityService.UserRegisterFailure(ipAddress);
                return Unauthorized();
            }

            // Determine authentication type and extract username
            bool isEntraUser = userId.StartsWith("entra:");
            string customUsername;
            string status = "active";

            if (isEntraUser)
            {
                // Parse "entra:email:status" format
                var parts = userId.Split(':');
                customUsername = parts.Length > 1 ? parts[1] : userId;
                status = parts.Length > 2 ? parts[2] : "active";
            }
            else
            {
                customUsername = userId;
            }

            // Generate JWT token
            string token = GenerateJwtToken(userId, sessionId);

            // A valid session clears the IP's failure history, just as a successful login does.
            _securityService.UserRegisterSuccess(ipAddress);
            
            // session_id echoes the cookie value, which is also the token's jti claim.
            return Ok(new {
                token = token,
                session_id = sessionId,
                customname = customUsername,
                authType = isEntraUser ? "entra" : "local",
                status = status
            });
        }

        /// <summary>
        /// Issuer and audience stamped into every token; whatever validates these tokens must
        /// expect this same pair.
        /// </summary>
        internal const string TokenIssuer = "Solranor";
        internal const string TokenAudience = "MQTT";

        /// <summary>
        /// The JwtSecret setting is turned into key bytes as UTF-8, so 32 ASCII characters give a
        /// 256-bit HMAC key; a built-in fallback string is used when the setting is absent.
        /// </summary>
        internal static Microsoft.IdentityModel.Tokens.SymmetricSecurityKey TokenKey(IConfiguration config)
        {
            string secret = config["JwtSecret"] ?? "REPLACE_WITH_JWT_SIGNING_SECRET_OF_AT_LEAST_32_CHARS";
            return new Microsoft.IdentityModel.Tokens.SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(secret));
        }

        /// <summary>
        /// The session id becomes the jti, tying the token to the session row it came from. Expiry
        /// is one year, like the session. Removing the row later leaves the expiry of a token
        /// already issued unchanged, since the token carries it itself.
        /// </summary>
        private string GenerateJwtToken(string userId, string jti)
        {
            // DO NOT expose the JWT signing key to the client frontend
            var key = TokenKey(_config);
            var creds = new Microsoft.IdentityModel.Tokens.SigningCredentials(key, Microsoft.IdentityModel.Tokens.SecurityAlgorithms.HmacSha256);

            var handler = new Microsoft.IdentityModel.JsonWebTokens.JsonWebTokenHandler();
            var tokenDescriptor = new Microsoft.IdentityModel.Tokens.SecurityTokenDescriptor
            {
                Subject = new System.Security.Claims.ClaimsIdentity(new[]
                {
                    new System.Security.Claims.Claim("sub", userId ), 
                    new System.Security.Claims.Claim("jti", jti),
                }),
                Expires = DateTime.UtcNow.AddYears(1),
                SigningCredentials = creds,
                Issuer = TokenIssuer,
                Audience = TokenAudience
            };

            // CreateToken returns the compact signed JWT string.
            return handler.CreateToken(tokenDescriptor);
        }

        /// <summary>
        /// Succeeds whether or not a cookie was sent. The stored row is deleted only when a session
        /// id is present, and the browser cookie is expired in every case.
        /// </summary>
        [HttpPost("logout")]
        public IActionResult Logout()
        {
            if (Request.Cookies.TryGetValue("AuthSession", out var sessionId))
            {
                _appDb.RemoveSession(sessionId);
            }
            Response.Cookies.Append("AuthSession", "remove", GiveExpiredCookieOptions());
            return Ok();
        }
    }

    /// <summary>
    /// Sign-in through the OpenIdConnect scheme. Sessions made here use the same AuthSession cookie
    /// and AppDb store as local logins, with the user id prefixed "entra:". As a result GetToken
    /// and Logout in the other controller handle them unchanged.
    /// </summary>
    [ApiController]
    [Route("api/auth/entra")]
    public class EntraAuthentication : ControllerBase
    {
        private readonly Shared.Database.AppDb _appDb;
        private readonly Shared.Database.SaveService _saveService;

        public EntraAuthentication(IConfiguration config, Shared.Database.AppDb appDb, Shared.Database.SaveService saveService)
        {
            _appDb = appDb;
            _saveService = saveService;
        }

        // Debug: Force save database to disk
        [HttpPost("debug/save")]
        public IActionResult DebugSave()
        {
            // Calls SaveService.SaveApp right away; the reply does not depend on what saving did
            // unless it throws.
            _saveService.SaveApp();
            return Ok(new { message = "Database saved to disk" });
        }

        // Debug: Get current authenticated user info
        [HttpGet("debug/me")]
        public IActionResult DebugMe()
        {
            if (!Request.Cookies.TryGetValue("AuthSession", out var sessionId))
            {
                return Unauthorized("No session");
            }

            // Same lookup and "entra:" split as GetToken. The second part is looked up as an
            // email, so an id with no second part looks up an empty string.
            string userId = _appDb.GetUserFromSession(sessionId);

            if (userId is null)
            {
                return Unauthorized("Invalid session");
            }

            if (!userId.StartsWith("entra:"))
            {
                return Ok(new { authType = "local", userId });
            }

            // For Entra users, get more detail
            var parts = userId.Split(':');
            string customUsername = parts.Length > 1 ? parts[1] : "";

            var entraUser = _appDb.GetEntraUserByEmail(customUsername);
            if (entraUser is null)
            {
                return Ok(new { error = "User not found in EntraUsers table", userId });
            }

            return Ok(new { entraUser, sessionUserId = userId });
        }

        // GET /api/auth/entra/login - Initiate Entra login
        [HttpGet("login")]
        public IActionResult Login([FromQuery] string? returnUrl = null)
        {
            // Only local return URLs are followed. Null, absolute and protocol-relative values all
            // fall back to "/", keeping the later redirect on this site.
            string redirectUri = Url.IsLocalUrl(returnUrl) ? returnUrl! : "/";

            // Challenge the OpenIdConnect authentication scheme
            var authProperties = new AuthenticationProperties
            {
                RedirectUri = redirectUri
            };

            // Challenge passes the chosen redirect target to the OpenIdConnect scheme, which
            // starts the external sign-in.
            return Challenge(authProperties, "OpenIdConnect");
        }

        // GET /api/auth/entra/callback - Callback after successful Entra login
        [HttpGet("callback")]
        [Authorize]
        public IActionResult Callback([FromQuery] string? returnUrl = null)
        {
            // Get user claims from Entra
            var nameIdentifier = User.FindFirstValue(ClaimTypes.NameIdentifier);
            // Email, then UPN, then the name identifier are tried in that order below. Email and
            // UPN may be null, but a missing name identifier alone rejects the login.
            var email = User.FindFirstValue(ClaimTypes.Email);
            var upn = User.FindFirstValue(ClaimTypes.Upn);

            if (string.IsNullOrEmpty(nameIdentifier))
            {
                return Unauthorized("Failed to retrieve user information from Entra ID");
            }

            // Use email or UPN as the primary identifier
            var identifier = email ?? upn ?? nameIdentifier;

            // Generate session token
            var sessionId = Guid.NewGuid().ToString();
            
            // Store session with Entra-prefixed user_id
            Response.Cookies.Append("AuthSession", sessionId, new CookieOptions
            {
                HttpOnly = true,
                Secure = Request.IsHttps,
                SameSite = SameSiteMode.Lax,
                Expires = DateTimeOffset.UtcNow.AddYears(1)
            });

            // Store with entra: prefix in user_id, the identifier becomes the custom name
            string userId = $"entra:{identifier}";
            _appDb.StoreSession(sessionId, userId, DateTime.UtcNow.AddYears(1));

            Console.WriteLine($"[EntraAuth] User '{identifier}' logged in via Entra ID");

            // Redirect to original destination or dashboard
            var redirectUrl = Url.IsLocalUrl(returnUrl) ? returnUrl! : "/";
            // The same local-URL rule as Login, applied again because this query value arrives
            // separately.
            return Redirect(redirectUrl);
        }

        // GET/POST /api/auth/entra/signout - Sign out and redirect to Entra signout
        [HttpPost("signout")]
        [HttpGet("signout")]
        public IActionResult SignOutEntra()
        {
            // Remove local session
            if (Request.Cookies.TryGetValue("AuthSession", out var sessionId))
            {
                // Local sign-out comes first, as in Logout, before handing off to the provider.
                _appDb.RemoveSession(sessionId);
            }

            // Same options as GiveExpiredCookieOptions, written inline.
            Response.Cookies.Append("AuthSession", "remove", new CookieOptions
            {
                HttpOnly = true,
                Secure = true,
                SameSite = SameSiteMode.Lax,
                Expires = DateTimeOffset.UtcNow.AddYears(-1)
            });

            // Redirect to Entra signout
            var redirectUri = Url.Action("SignedOut", "EntraAuthentication", null, Request.Scheme);
            // Url.Action builds an absolute URL to SignedOut using the request's scheme. SignOut
            // on the OpenIdConnect scheme then sends the browser to the provider's sign-out, with
            // that URL as the place to return to.
            return SignOut(
                new AuthenticationProperties { RedirectUri = redirectUri! },
                "OpenIdConnect"
            );
        }

        // GET /api/auth/entra/signedout - Landing page after Entra signout
        [HttpGet("signedout")]
        public IActionResult SignedOut()
        {
            Console.WriteLine("[EntraAuth] User signed out from Entra ID");
            // Only logs and redirects to the root; no session is checked or changed here.
            return Redirect("/");
        }
    }
}
