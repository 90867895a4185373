/*
 * Signs a caller in with a session cookie when the posted password matches the configured one,
 * then redirects; otherwise it re-renders the page flagged as failed.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Options;
using PeldaTia.Services;

namespace PeldaTia.Pages;

[AllowAnonymous]
public sealed class LoginModel : PageModel
{
    private readonly MonitorOptions _options;

    public LoginModel(IOptions<MonitorOptions> options)
    {
        _options = options.Value;
    }

    [BindProperty]
    public string? Password { get; set; }

    public bool LoginFailed { get; set; }

    public async Task<IActionResult> OnPostAsync()
    {
        // A blank or whitespace-only configured password lets no one sign in; otherwise the
        // match must be exact and case-sensitive.
        if (!string.IsNullOrWhiteSpace(_options.AccessPassword) && Password == _options.AccessPassword)
        {
            // Every successful login gets the same name claim, so callers cannot be told apart,
            // and the scheme name must match the registered cookie handler.
            var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, "monitor")], "Cookies");
            await HttpContext.SignInAsync("Cookies", new ClaimsPrincipal(identity), new AuthenticationProperties { IsPersistent = false });
            var returnUrl = Request.Query["ReturnUrl"].FirstOrDefault();
            // Only local return URLs are followed; a missing or external one goes to the app root,
            // e.g. PathBase /mon gives /mon/.
            return Redirect(string.IsNullOrWhiteSpace(returnUrl) || !Url.IsLocalUrl(returnUrl) ? $"{Request.PathBase}/" : returnUrl);
        }

        LoginFailed = true;
        return Page();
    }
}
