/*
 * Drives a Chromium browser through Playwright to sign in to the GST portal, reach the returns
 * dashboard, pick a financial year, quarter and month, and download GSTR-1, GSTR-2B, GSTR-3B or
 * e-invoice files into a per-return folder under the user's Downloads. One Playwright instance,
 * browser, context and page live in instance fields; InitializeBrowserAsync must run first,
 * because every public step gets the page through GetPage, which throws when the page is missing
 * or closed. LoginAsync pre-fills the credentials and polls until the user completes the captcha.
 * The download methods then call EnsureReturnsDashboardAsync, set the period, press SEARCH and
 * branch by return type into helpers that find portal elements by visible text or selector and
 * wait for a Playwright download event. Each saved file is checked by name against the selected
 * return type and reported as a small JSON document.
 */
using GSTCompliance.Application.Services;
using GSTCompliance.Domain.Enums;
using Microsoft.Playwright;
using Serilog;

namespace GSTCompliance.Sync.Services;

/// <summary>
/// All public operations share the single _page field, so calls on one instance act on the same
/// browser tab one after another. The page, context and browser can be rebuilt by
/// InitializeBrowserAsync after CloseBrowserAsync, and both dispose paths close the browser before
/// disposing Playwright.
/// </summary>
public sealed class PortalAutomationService : IPortalAutomationService, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// The login page is where LoginAsync starts. The welcome page is the authenticated landing
    /// page that RestoreLoggedInDashboardAsync and GetAuthenticatedRestoreUrl go back to. The
    /// dashboard page is opened directly by TryAuthenticatedReturnsDashboardUrlAsync.
    /// </summary>
    private const string GstPortalUrl = "https://services.gst.gov.in/services/login";
    private const string GstAuthenticatedWelcomeUrl = "https://services.gst.gov.in/services/auth/fowelcome";
    private const string GstReturnsDashboardUrl = "https://return.gst.gov.in/returns/auth/dashboard";
    /// <summary>
    /// Both members are static, so they are shared by every instance in the process. The semaphore
    /// lets only one Chromium install run at a time, and the flag is set before the install starts,
    /// so a failed install is not tried again within the process.
    /// </summary>
    private static readonly SemaphoreSlim ChromiumInstallLock = new(1, 1);
    private static bool _chromiumInstallAttempted;

    /// <summary>
    /// Created lazily by InitializeBrowserAsync and set back to null by CloseBrowserAsync;
    /// _playwright survives browser restarts and is released only by Dispose or DisposeAsync.
    /// </summary>
    private IPlaywright? _playwright;
    private IBrowser? _browser;
    private IBrowserContext? _context;
    private IPage? _page;
    /// <summary>
    /// Runs in the page. It gathers visible buttons and links whose text contains "CLICK HERE TO
    /// DOWNLOAD" or "DOWNLOAD EXCEL", or is exactly "DOWNLOAD". For each one it climbs up to 8
    /// ancestors looking for text under 1200 characters that names GSTR-2B and no GSTR-1 or
    /// GSTR-3B; the length cap keeps page-wide containers from qualifying. A "CLICK HERE TO
    /// DOWNLOAD" link is accepted even without that context. The first accepted element is clicked,
    /// and the context text comes back with whitespace collapsed and cut to 500 characters; null
    /// means nothing was clicked.
    /// </summary>
    private const string Gstr2BDownloadClickScript = @"() => {
            const isVisible = element => {
                const style = window.getComputedStyle(element);
                const rect = element.getBoundingClientRect();
                return style.visibility !== 'hidden'
                    && style.display !== 'none'
                    && rect.width > 0
                    && rect.height > 0;
            };

            const textOf = element => (element && element.innerText ? element.innerText : '').toUpperCase();
            const isGstr2BText = text => text.includes('GSTR2B') || text.includes('GSTR-2B') || text.includes('GSTR 2B');
            const hasOtherReturnText = text => text.includes('GSTR-1') || text.includes('GSTR1') || text.includes('GSTR 1') ||
                text.includes('GSTR-3B') || text.includes('GSTR3B') || text.includes('GSTR 3B');

            const buttons = Array.from(document.querySelectorAll('button, a'))
                .filter(element => isVisible(element) && (
                    textOf(element).includes('CLICK HERE TO DOWNLOAD') ||
                    textOf(element).includes('DOWNLOAD EXCEL') ||
                    textOf(element) === 'DOWNLOAD'));

            for (const button of buttons) {
                let current = button;
                let valid = false;
                let contextText = textOf(button);
                for (let depth = 0; current && depth < 8; depth += 1) {
                    const text = textOf(current);
                    if (text.length < 1200 && isGstr2BText(text) && !hasOtherReturnText(text)) {
                        valid = true;
                        contextText = text;
                        break;
                    }
                    current = current.parentElement;
                }

                if (!valid && textOf(button).includes('CLICK HERE TO DOWNLOAD')) {
                    valid = true;
                }

                if (!valid) continue;
                button.scrollIntoView({ block: 'center', inline: 'center' });
                button.click();
                return contextText.replace(/\s+/g, ' ').slice(0, 500);
            }

            return null;
        }";
    /// <summary>
    /// Runs in the page. Button and link text is collapsed to single spaces and upper-cased, then
    /// matched against the full e-invoice Excel label, or against both its leading words and
    /// "EXCEL". Only the element's own text counts, not its ancestors. The first visible match is
    /// clicked and its text (at most 500 characters) is returned; null means no match.
    /// </summary>
    private const string EinvoiceExcelDownloadClickScript = @"() => {
            const isVisible = element => {
                const style = window.getComputedStyle(element);
                const rect = element.getBoundingClientRect();
                return style.visibility !== 'hidden'
                    && style.display !== 'none'
                    && rect.width > 0
                    && rect.height > 0;
            };

            const textOf = element => (element && element.innerText ? element.innerText : '').replace(/\s+/g, ' ').trim().toUpperCase();
            const exactText = 'DOWNLOAD DETAILS FROM E-INVOICES (EXCEL)';
            const isExactEinvoiceExcel = text => text.includes(exactText) ||
                (text.includes('DOWNLOAD DETAILS FROM E-INVOICES') && text.includes('EXCEL'));

            const buttons = Array.from(document.querySelectorAll('button, a'))
                .filter(element => isVisible(element) && isExactEinvoiceExcel(textOf(element)));

            for (const button of buttons) {
                button.scrollIntoView({ block: 'center', inline: 'center' });
                button.click();
                return textOf(button).slice(0, 500);
            }

            return null;
        }";
    /// <summary>
    /// Runs in the page with args.returnName. Hyphens and spaces are removed on both sides, so
    /// "GSTR-3B" becomes "GSTR3B" and also matches "GSTR 3B" or "GSTR3B" on screen. Every visible
    /// element containing it is a candidate, sorted by text length so the tightest label comes
    /// first. From each candidate the script climbs to BODY, and at the first ancestor holding a
    /// visible button or link with DOWNLOAD or PREPARE OFFLINE it clicks one, preferring DOWNLOAD.
    /// It returns a description of the click, or null if no ancestor of any candidate holds such a
    /// button.
    /// </summary>
    private const string ClickDashboardCardActionButtonScript = @"(args) => {
            const isVisible = el => {
                const style = window.getComputedStyle(el);
                const rect = el.getBoundingClientRect();
                return style.visibility !== 'hidden' && style.display !== 'none' && rect.width > 0 && rect.height > 0;
            };
            const textOf = el => (el && el.innerText ? el.innerText : '').toUpperCase();
            const cleanStr = s => s.replace(/[- ]/g, '').toUpperCase();
            const targetClean = cleanStr(args.returnName);
            
            const allElements = Array.from(document.querySelectorAll('*'))
                .filter(el => isVisible(el));
                
            const cleanCandidates = [];
            for (const el of allElements) {
                const txt = textOf(el);
                const cleanTxt = cleanStr(txt);
                if (cleanTxt.includes(targetClean)) {
                    cleanCandidates.push({ el, len: txt.length });
                }
            }
            cleanCandidates.sort((a, b) => a.len - b.len);
            
            for (const candidate of cleanCandidates) {
                let current = candidate.el;
                while (current && current.tagName !== 'BODY') {
                    const isCard = current.classList && (
                        Array.from(current.classList).some(c => {
                            const cl = c.toLowerCase();
                            return cl.includes('card') || cl.includes('tile') || cl.includes('panel') || cl.includes('col-');
                        })
                    ) || current.tagName === 'TD';

                    const buttons = Array.from(current.querySelectorAll('button, a'))
                        .filter(btn => {
                            const btnText = textOf(btn);
                            return (btnText.includes('DOWNLOAD') || btnText.includes('PREPARE OFFLINE')) && isVisible(btn);
                        });

                    if (isCard || buttons.length > 0) {
                        if (buttons.length > 0) {
                            let targetButton = buttons.find(btn => textOf(btn).includes('DOWNLOAD'));
                            if (!targetButton) {
                                targetButton = buttons.find(btn => textOf(btn).includes('PREPARE OFFLINE'));
                            }
                            if (targetButton) {
                                targetButton.scrollIntoView({ block: 'center', inline: 'center' });
                                targetButton.click();
                                return 'Clicked ' + textOf(targetButton) + ' inside container for ' + args.returnName;
                            }
                        }
                    }
                    current = current.parentElement;
                }
            }
            return null;
        }";

    /// <summary>
    /// Reuses whatever is still alive and rebuilds only what is gone, so calling it again between
    /// operations is cheap. A browser that has lost its connection is torn down completely, and a
    /// closed page is replaced within the existing context.
    /// </summary>
    public async Task InitializeBrowserAsync(bool headless, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // CloseBrowserAsync nulls _browser, _context and _page, so the ??= assignments below
        // create all three afresh.
        if (_browser is not null && !_browser.IsConnected)
        {
            await CloseBrowserAsync();
        }

        // Only the page is dropped here; the live context is kept and a new tab is opened in it.
        if (_page?.IsClosed == true)
        {
            _page = null;
        }

        // Order matters: LaunchChromiumAsync throws while _playwright is null, and the context
        // needs the browser.
        _playwright ??= await Playwright.CreateAsync();
        _browser ??= await LaunchChromiumWithInstallRecoveryAsync(headless, cancellationToken);
        // AcceptDownloads is needed for the download events the helpers wait on and for
        // SaveAsAsync. The new context goes through the GSTC_PORTAL_URL routing before it is
        // stored.
        _context ??= await RouteToStandInPortalAsync(await _browser.NewContextAsync(new BrowserNewContextOptions
        {
            AcceptDownloads = true,
            ViewportSize = new ViewportSize { Width = 1366, Height = 768 }
        }));

        if (_page is null)
        {
            try
            {
                _page = await _context.NewPageAsync();
            }
            catch (PlaywrightException ex) when (IsBrowserClosedException(ex))
            {
                // The browser died under an existing context, for example when its window was
                // closed. Everything is rebuilt once; a second failure here is not caught and
                // reaches the caller.
                await CloseBrowserAsync();
                _browser = await LaunchChromiumWithInstallRecoveryAsync(headless, cancellationToken);
                _context = await RouteToStandInPortalAsync(await _browser.NewContextAsync(new BrowserNewContextOptions
                {
                    AcceptDownloads = true,
                    ViewportSize = new ViewportSize { Width = 1366, Height = 768 }
                }));
                _page = await _context.NewPageAsync();
            }
        }

        _page ??= await _context.NewPageAsync();
        // 45 seconds becomes the default for page actions without their own Timeout, such as plain
        // ClickAsync calls in the helpers.
        _page.SetDefaultTimeout(45000);

        Log.Information("GST portal Playwright browser initialized. Headless={Headless}", headless);
    }

    /// <summary>
    /// Polls once a second for up to two minutes, filling the username whenever it is blank,
    /// filling the password once, and focusing the captcha so the user can type it and submit.
    /// Errors inside a pass are logged and the loop goes on. The gstin argument is used only in the
    /// final log line.
    /// </summary>
    public async Task LoginAsync(string gstin, string username, string password, CancellationToken cancellationToken = default)
    {
        var page = GetPage();
        cancellationToken.ThrowIfCancellationRequested();

        // Waiting only for DOMContentLoaded lets polling start before slower resources finish
        // loading.
        await page.GotoAsync(GstPortalUrl, new PageGotoOptions { WaitUntil = WaitUntilState.DOMContentLoaded });

        bool loginSuccess = false;
        // The linked token fires on either the caller's cancellation or the two-minute limit; the
        // catch below tells them apart through timeoutTokenSource.
        using var timeoutTokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutTokenSource.Token);

        // Each list is tried in order, and the first selector with a visible match decides which
        // field is read or filled.
        var usernameSelectors = new[]
        {
            "input#username",
            "input[name='username']",
            "input[name='user_name']",
            "input[id*='user' i]",
            "input[placeholder*='User' i]"
        };

        var passwordSelectors = new[]
        {
            "input#user_pass",
            "input#password",
            "input[name='user_pass']",
            "input[name='password']",
            "input[id*='pass' i]",
            "input[name*='pass' i]",
            "input[formcontrolname*='pass' i]",
            "input[ng-model*='pass' i]",
            "input[placeholder*='Password' i]",
            "input[type='password']"
        };

        var captchaSelectors = new[]
        {
            "input#captcha",
            "input[name='captcha']",
            "input[placeholder*='captcha' i]",
            "input[placeholder*='characters' i]"
        };

        // Stays false if FillPasswordAsync throws, because the assignment after the call is
        // skipped, so the password is tried again on the next pass.
        var passwordFillAttempted = false;

        try
        {
            while (!loginSuccess)
            {
                // Throws OperationCanceledException for either reason, which the outer catch maps
                // for the timeout case only.
                linkedCts.Token.ThrowIfCancellationRequested();
                if (page.IsClosed)
                {
                    throw new InvalidOperationException("The GST portal browser window was closed by the user.");
                }

                // Fill username and password automatically whenever fields are blank or become blank!
                try 
                {
                    // Checking first avoids refilling fields on a page the portal has already
                    // moved past.
                    if (await IsLoginCompletedAsync(page))
                    {
                        loginSuccess = true;
                        break;
                    }

                    // Null means no matching field is visible; the caller treats null and empty
                    // alike, so on a page without a username field the fill below waits up to 15
                    // seconds, throws, and the catch logs it.
                    var usernameFieldValue = await GetInputValueAsync(page, usernameSelectors);
                    var passwordFieldValue = await GetInputValueAsync(page, passwordSelectors);

                    if (string.IsNullOrEmpty(usernameFieldValue))
                    {
                        Log.Information("Username field is empty. Filling credentials...");
                        await FillFirstAvailableAsync(page, username, usernameSelectors);
                    }

                    if (string.IsNullOrEmpty(passwordFieldValue) && !passwordFillAttempted)
                    {
                        Log.Information("Password field is empty. Filling password...");
                        // Direct fill first, then a Tab-from-username keyboard route if no value
                        // is confirmed.
                        await FillPasswordAsync(page, password, usernameSelectors, passwordSelectors);
                        passwordFillAttempted = true; // Fill only once so user can retry if failed!
                    }

                    // Automatically focus on the captcha field so the user can start typing immediately.
                    var captchaLocator = page.Locator(string.Join(", ", captchaSelectors)).First;
                    // CountAsync guards IsVisibleAsync so the focus is attempted only when a
                    // captcha input exists and is shown.
                    if (await captchaLocator.CountAsync() > 0 && await captchaLocator.IsVisibleAsync())
                    {
                        await captchaLocator.FocusAsync();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in this pass, including a fill that found no field, is logged
                    // and polling continues.
                    Log.Warning(ex, "Failed to check or fill login credentials on GST portal.");
                }

                // Checked again after filling so a login completed during this pass ends the loop
                // without waiting the extra second.
                if (await IsLoginCompletedAsync(page))
                {
                    loginSuccess = true;
                    break;
                }

                // Uses the linked token so the two-minute limit can interrupt the pause itself.
                await Task.Delay(1000, linkedCts.Token);
            }
        }
        catch (OperationCanceledException) when (timeoutTokenSource.IsCancellationRequested)
        {
            // Caller cancellation does not match the filter and propagates as
            // OperationCanceledException.
            throw new InvalidOperationException("Login timed out. Please enter the captcha and log in within 2 minutes.");
        }

        Log.Information("GST portal login completed successfully (Dashboard reached) for GSTIN {Gstin} and username {Username}", gstin, username);
    }

    /// <summary>
    /// Clicks the first visible OTP request control; ClickFirstAvailableAsync waits up to 15
    /// seconds and throws InvalidOperationException when none appears.
    /// </summary>
    public async Task RequestOtpAsync(CancellationToken cancellationToken = default)
    {
        var page = GetPage();
        cancellationToken.ThrowIfCancellationRequested();

        await ClickFirstAvailableAsync(page, "button:has-text('Generate OTP')", "button:has-text('Send OTP')", "button:has-text('Request OTP')", "input[value*='OTP' i]");
        Log.Information("GST portal OTP request submitted.");
    }

    /// <summary>
    /// Both steps wait up to 15 seconds: the OTP is typed into the first visible OTP input, then
    /// the first visible verify or submit control is clicked.
    /// </summary>
    public async Task VerifyOtpAsync(string otp, CancellationToken cancellationToken = default)
    {
        var page = GetPage();
        cancellationToken.ThrowIfCancellationRequested();

        await FillFirstAvailableAsync(page, otp,
            "input[name='otp']",
            "input[id*='otp' i]",
            "input[placeholder*='OTP' i]");
        await ClickFirstAvailableAsync(page,
            "button:has-text('Verify')",
            "button:has-text('Submit')",
            "input[type='submit']");

        Log.Information("GST portal OTP verification submitted.");
    }

    /// <summary>
    /// A single snapshot with no waiting: true when any OTP input or OTP request button is visible
    /// at this moment.
    /// </summary>
    public async Task<bool> IsOtpRequestedAsync(CancellationToken cancellationToken = default)
    {
        var page = GetPage();
        cancellationToken.ThrowIfCancellationRequested();

        var otpSelectors = new[]
        {
            "input[name='otp']",
            "input[id*='otp' i]",
            "input[placeholder*='OTP' i]",
            "button:has-text('Generate OTP')",
            "button:has-text('Send OTP')",
            "button:has-text('Request OTP')"
        };

        foreach (var selector in otpSelectors)
        {
            var locator = page.Locator(selector).First;
            if (await locator.CountAsync() > 0 && await locator.IsVisibleAsync())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Walks the dashboard flow for one return type and period (MMYYYY), saves the single file
    /// found and returns a JSON description of it. For example, "052024" selects FY "2024-25",
    /// "Quarter 1 (Apr - Jun)" and "May". Each return type has its own branch because the portal
    /// offers its files from different tiles and pages.
    /// </summary>
    public async Task<string> DownloadReturnAsync(GstReturnType returnType, string period, CancellationToken cancellationToken = default)
    {
        var page = GetPage();
        cancellationToken.ThrowIfCancellationRequested();

        // The display name is used in folder names, log lines, error text and the fallback file
        // name; enum values not listed fall back to their ToString text.
        var returnName = returnType switch
        {
            GstReturnType.Gstr2B => "GSTR-2B",
            GstReturnType.Gstr1 => "GSTR-1",
            GstReturnType.Gstr3B => "GSTR-3B",
            GstReturnType.Einvoice => "E-Invoice",
            _ => returnType.ToString()
        };

        Log.Information("GST portal download requested. ReturnType={ReturnType}, ReturnName={ReturnName}, Period={Period}", returnType, returnName, period);

        // Hyphens are removed from the folder name, so GSTR-2B files go to
        // Downloads/GSTCompliance/GSTR2B and e-invoice files to Downloads/GSTCompliance/EInvoice
        // under the user profile.
        var downloadDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "GSTCompliance", returnName.Replace("-", string.Empty, StringComparison.OrdinalIgnoreCase));
        Directory.CreateDirectory(downloadDir);

        var downloadedFiles = new List<object>();

        try
        {
            // Throws if the dashboard cannot be reached; that InvalidOperationException is not
            // caught here and reaches the caller.
            await EnsureReturnsDashboardAsync(page, cancellationToken);

            // int.Parse and the switch in these helpers throw for a malformed period before any
            // further clicking, which ends the download.
            var financialYear = GetFinancialYearString(period);
            var quarter = GetQuarterName(period);
            var month = GetMonthName(period);

            // 1. Select Financial Year, Quarter, and Month on the dashboard
            await SelectReturnDashboardPeriodAsync(page, financialYear, quarter, month);

            // 2. Click SEARCH
            await ClickFirstAvailableAsync(page,
                "button:has-text('SEARCH')",
                "button:has-text('Search')",
                "input[value='SEARCH' i]",
                "input[value='Search' i]",
                "button#searchBtn",
                "button#search");

            // A short settle time after SEARCH so the return tiles for the chosen period have
            // rendered before any tile script runs.
            await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
            await page.WaitForTimeoutAsync(1200);

            // 3. Dashboard generation + wait + in-page Download flow for all return types:
            //    GSTR-1, GSTR-2B, GSTR-3B, and E-Invoice.
            IDownload? download = null;
            // GSTR-2B uses only strict tile matching; a null result skips the generic fallback
            // below and ends in the "Could not find" exception.
            if (returnType == GstReturnType.Gstr2B)
            {
                download = await HandleGstr2BDownloadPageAsync(page);
            }
            else if (returnType == GstReturnType.Gstr1)
            {
                try
                {
                    // The in-page card script runs first; the locator-based fallback is used when
                    // it returns nothing, and a failure of either is only logged because the
                    // offline page steps below may still work.
                    var clickedGstr1 = await page.EvaluateAsync<string?>(ClickDashboardCardActionButtonScript, new { returnName = "GSTR-1" });
                    if (string.IsNullOrEmpty(clickedGstr1))
                    {
                        await ClickFallbackCardButtonAsync(page, GstReturnType.Gstr1, "GSTR-1");
                    }
                    else
                    {
                        Log.Information("Clicked action button on GSTR-1 return tile: {Detail}", clickedGstr1);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to click GSTR-1 card button. Proceeding to offline page checks anyway.");
                }

                await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
                await page.WaitForTimeoutAsync(2000);

                // Submits generation twice, then waits about 15 minutes before polling, so this
                // branch can take a long time; if no file appears it throws TimeoutException,
                // which the catch at the end turns into the "selector timed out" message.
                download = await HandleGstr1JsonDownloadPageAsync(page, period, cancellationToken);
            }
            else if (returnType == GstReturnType.Einvoice)
            {
                // E-invoice data is downloaded from inside the GSTR-1 page, so the GSTR-1 tile is
                // opened through VIEW or PREPARE ONLINE first and the URL is checked before
                // continuing.
                var openedGstr1 = await ClickGstr1TileOpenAsync(page);
                await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
                await page.WaitForTimeoutAsync(2000);
                // A debug snapshot is saved before throwing so the page state that stopped the
                // flow can be inspected afterwards.
                if (!page.Url.Contains("/returns/auth/gstr1", StringComparison.OrdinalIgnoreCase))
                {
                    await SaveDebugSnapshotAsync(page, "gstr1_tile_did_not_open_page");
                    throw new InvalidOperationException($"GSTR-1 tile action did not open the GSTR-1 page. Clicked={openedGstr1}. Current URL: {page.Url}");
                }
                download = await HandleEinvoiceDownloadPageAsync(page, period, cancellationToken);
            }
            else
            {
                // GSTR-3B and any other return type take this branch with the "GSTR-3B" key, and
                // ClickFallbackCardButtonAsync also uses GSTR-3B keywords for every type but
                // GSTR-1.
                var returnNameKey = "GSTR-3B";
                // Try clicking the card's action button to trigger an immediate download
                try
                {
                    // The card click runs inside the download wait, so a tile that downloads
                    // directly is captured within five seconds. Only a TimeoutException is caught
                    // here; an exception from the fallback click ends the whole download.
                    download = await page.RunAndWaitForDownloadAsync(async () =>
                    {
                        var clicked = await page.EvaluateAsync<string?>(ClickDashboardCardActionButtonScript, new { returnName = returnNameKey });
                        if (string.IsNullOrEmpty(clicked))
                        {
                            await ClickFallbackCardButtonAsync(page, returnType, returnNameKey);
                        }
                        else
                        {
                            Log.Information("Clicked action button on return tile: {Detail}", clicked);
                        }
                    }, new PageRunAndWaitForDownloadOptions { Timeout = 5000 });
                }
                catch (TimeoutException)
                {
                    // A click that opens a page instead of starting a download ends up here, and
                    // the offline page steps follow.
                    Log.Information("Click did not trigger an immediate download. Proceeding to offline page flow.");
                }

                if (download is null)
                {
                    // If no immediate download, the portal redirected to the offline download generation page
                    await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
                    await page.WaitForTimeoutAsync(1500);

                    // Switch to DOWNLOAD tab on the offline download page
                    var clickedDownloadTab = await page.EvaluateAsync<bool>(@"() => {
                        const tabHeaders = Array.from(document.querySelectorAll('ul.nav-tabs a, ul.nav-tabs li, .nav-tabs a, a.nav-link, button.nav-link, button.tab'))
                            .filter(el => (el.innerText || '').trim().toUpperCase().includes('DOWNLOAD'));
                        if (tabHeaders.length > 0) {
                            tabHeaders[0].click();
                            return true;
                        }
                        return false;
                    }");
                    // The portal page may already show the DOWNLOAD tab, so a missing tab is not
                    // an error.
                    if (clickedDownloadTab)
                    {
                        Log.Information("Switched to DOWNLOAD tab on offline return page.");
                        await page.WaitForTimeoutAsync(1500);
                    }

                    // A file generated earlier may already be linked; this tries it for five
                    // seconds before asking the portal to generate a new one.
                    download = await TryDownloadByClickingFirstAvailableAsync(page, 5000,
                        "a:has-text('Click here to download - File 1')",
                        "button:has-text('Click here to download - File 1')",
                        "a:has-text('Click here to download')",
                        "button:has-text('Click here to download')");

                    if (download is null)
                    {
                        // Click the generation button once, then poll the SAME page for download availability.
                        if (await TryClickFirstAvailableAsync(page, 5000,
                            "button:has-text('Generate JSON file to download')",
                            "a:has-text('Generate JSON file to download')",
                            "button:has-text('Generate JSON')",
                            "button:has-text('Generate')",
                            "button:has-text('GENERATE JSON FILE TO DOWNLOAD')",
                            "button:has-text('GENERATE JSON FILE')",
                            "button:has-text('Generate JSON File')"))
                        {
                            Log.Information("Generation button clicked. Waiting for page reload/state change...");
                            await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
                            await page.WaitForTimeoutAsync(3000);
                        }

                        // 24 attempts, each trying the link for up to 3 seconds. Even attempts 2
                        // through 22 reload and reopen the DOWNLOAD tab with 3 seconds of pauses;
                        // the other attempts pause 5 seconds. That is roughly 72 + 33 + 65 = 170
                        // seconds of waiting plus reload time before giving up.
                        var generationAttempts = 24;
                        for (var attempt = 1; attempt <= generationAttempts; attempt++)
                        {
                            Log.Information("Waiting for generated {ReturnType} JSON/Excel download, attempt {Attempt}", returnType, attempt);
                            download = await TryDownloadByClickingFirstAvailableAsync(page, 3000,
                                "a:has-text('Click here to download - File 1')",
                                "button:has-text('Click here to download - File 1')",
                                "a:has-text('Click here to download')",
                                "button:has-text('Click here to download')");

                            if (download is not null)
                            {
                                break;
                            }

                            // attempt < generationAttempts skips a reload after the last try, when
                            // no further check follows.
                            if (attempt % 2 == 0 && attempt < generationAttempts)
                            {
                                Log.Information("Reloading offline return page to refresh generation status.");
                                await page.ReloadAsync(new PageReloadOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
                                await page.WaitForTimeoutAsync(1500);
                                await page.EvaluateAsync(@"() => {
                                    const tabHeaders = Array.from(document.querySelectorAll('ul.nav-tabs a, ul.nav-tabs li, .nav-tabs a, a.nav-link, button.nav-link, button.tab'))
                                        .filter(el => (el.innerText || '').trim().toUpperCase().includes('DOWNLOAD'));
                                    if (tabHeaders.length > 0) tabHeaders[0].click();
                                }");
                                await page.WaitForTimeoutAsync(1500);
                            }
                            else
                            {
                                await page.WaitForTimeoutAsync(5000);
                            }
                        }
                    }
                }
            }

            // 6. Fallback download click on any download button
            if (download is null && returnType != GstReturnType.Gstr2B && returnType != GstReturnType.Einvoice)
            {
                // GSTR-2B and e-invoice are excluded because these broad "Download", "JSON" and
                // "Excel" selectors could pick up another return's file; those branches rely on
                // their own strict matching.
                download = await TryDownloadByClickingFirstAvailableAsync(page, 15000,
                    "a:has-text('Click here to download - File 1')",
                    "button:has-text('Click here to download - File 1')",
                    "a:has-text('Click here to download')",
                    "button:has-text('Click here to download')",
                    "button:has-text('Download')",
                    "a:has-text('Download')",
                    "button:has-text('JSON')",
                    "a:has-text('JSON')",
                    "button:has-text('Excel')",
                    "a:has-text('Excel')");
            }
            // Reached when every branch and the fallback came up empty, for instance when the
            // GSTR-2B or e-invoice helper returned null.
            if (download is null)
            {
                throw new InvalidOperationException($"Could not find a downloadable file action for {returnName} {period} after opening the GST returns dashboard.");
            }

            // The fallback name contains the return name and period, for example "GSTR-1-052024-"
            // followed by a UTC timestamp and ".dat".
            var suggestedName = string.IsNullOrWhiteSpace(download.SuggestedFilename)
                ? $"{returnName}-{period}-{DateTime.UtcNow:yyyyMMddHHmmss}.dat"
                : download.SuggestedFilename;

            // Validation runs before SaveAsAsync, so a file rejected for its name or extension is
            // never written into the download folder.
            ValidateDownloadedFileName(returnType, suggestedName);

            var path = Path.Combine(downloadDir, suggestedName);
            await download.SaveAsAsync(path);
            Log.Information("GST portal file saved. ReturnType={ReturnType}, Period={Period}, Path={Path}, FileName={FileName}", returnType, period, path, suggestedName);
            // Holds at most one entry, since one download is saved per call.
            downloadedFiles.Add(new
            {
                period,
                fileName = suggestedName,
                path
            });
        }
        catch (TimeoutException ex)
        {
            // Only timeouts are wrapped with this message; InvalidOperationException and other
            // errors reach the caller unchanged.
            throw new InvalidOperationException($"GST portal selector timed out while downloading {returnName} for {period}. The portal page flow may have changed.", ex);
        }

        var artifact = new
        {
            source = "GST Portal Playwright",
            returnType = returnType.ToString(),
            period,
            generatedAtUtc = DateTime.UtcNow,
            downloadedFiles
        };

        // System.Text.Json keeps the anonymous property names as written, so the JSON has source,
        // returnType, period, generatedAtUtc and a downloadedFiles array of period, fileName and
        // path.
        return System.Text.Json.JsonSerializer.Serialize(artifact);
    }

    /// <summary>
    /// Only asks the portal to generate the GSTR-1 JSON and returns at once; the file is fetched
    /// later through TryDownloadAvailableGstr1JsonAsync or DownloadGeneratedGstr1JsonAsync. Both
    /// steps throw if the offline page or the generate control cannot be reached.
    /// </summary>
    public async Task RequestGstr1JsonGenerationAsync(string period, CancellationToken cancellationToken = default)
    {
        var page = GetPage();
        await OpenGstr1OfflineDownloadPageAsync(page, period, cancellationToken);
        await SubmitGstr1GenerationTwiceAsync(page, period, cancellationToken);
    }

    /// <summary>
    /// One quick look for a GSTR-1 JSON file: it opens the offline page, presses generate once,
    /// then tries the File 1 link three times. It returns the saved-file JSON, or null when no
    /// download started, so a caller can check again later.
    /// </summary>
    public async Task<string?> TryDownloadAvailableGstr1JsonAsync(string period, CancellationToken cancellationToken = default)
    {
        var page = GetPage();
        await OpenGstr1OfflineDownloadPageAsync(page, period, cancellationToken);
        await OpenDownloadTabAsync(page);

        try
        {
            Log.Information("Clicking 'GENERATE JSON FILE TO DOWNLOAD' to prompt the portal for {Period}.", period);
            // The boolean result is ignored: a missing generate button still lets the link checks
            // below run, since a file may already exist.
            await TryClickFirstAvailableAsync(page, 8000,
                "button:has-text('Generate JSON file to download')",
                "a:has-text('Generate JSON file to download')",
                "button:has-text('GENERATE JSON FILE TO DOWNLOAD')",
                "a:has-text('GENERATE JSON FILE TO DOWNLOAD')",
                "button:has-text('Generate JSON File')",
                "button:has-text('Generate JSON')");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to click 'GENERATE JSON FILE TO DOWNLOAD' during direct download flow.");
        }

        // A fixed pause gives the page time to react to the generate click before the first link
        // check.
        await page.WaitForTimeoutAsync(3000);

        IDownload? download = null;
        // Three tries of up to 5 seconds each with 3-second pauses, about 24 seconds at most after
        // the click.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The most specific selector comes first: for period "052024" it wants an href
            // containing rtn_prd=052024, rtn_typ=GSTR1 and file_num=1. Then any File 1 GSTR-1
            // offline link, then the visible link text.
            download = await TryDownloadByClickingFirstAvailableAsync(
                page,
                5000,
                $"a[href*='rtn_prd={period}'][href*='rtn_typ=GSTR1'][href*='file_num=1']",
                "a[href*='/returns/auth/api/offline/download/url'][href*='rtn_typ=GSTR1'][href*='file_num=1']",
                "a:has-text('Click here to download - File 1')");

            if (download is not null)
            {
                break;
            }
            Log.Information("Download link not visible yet on attempt {Attempt}/3. Waiting...", attempt);
            await page.WaitForTimeoutAsync(3000);
        }
        
        if (download is null)
        {
            Log.Information("No currently downloadable GSTR-1 JSON File 1 found for {Period} after clicking generation button.", period);
            return null;
        }

        // The file name is checked for a GSTR-1 marker before saving, so a wrong file throws here
        // instead of returning null.
        return await SaveDownloadedReturnAsync(
            download,
            GstReturnType.Gstr1,
            "GSTR-1",
            period);
    }

    /// <summary>
    /// The patient counterpart of TryDownloadAvailableGstr1JsonAsync: it does not press generate
    /// and expects an earlier request to be in progress. It checks for the File 1 link up to 30
    /// times and throws TimeoutException if the link never works.
    /// </summary>
    public async Task<string> DownloadGeneratedGstr1JsonAsync(string period, CancellationToken cancellationToken = default)
    {
        var page = GetPage();
        await OpenGstr1OfflineDownloadPageAsync(page, period, cancellationToken);
        await OpenDownloadTabAsync(page);

        IDownload? download = null;
        // Each miss costs up to 8 seconds of link checking, a 10-second delay, a reload and about
        // 2.4 seconds of pauses, so 30 misses add up to roughly ten minutes.
        for (var attempt = 1; attempt <= 30 && download is null; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Log.Information("Checking generated GSTR-1 JSON File 1 for {Period}. Attempt {Attempt}/30.", period, attempt);

            download = await TryDownloadByClickingFirstAvailableAsync(
                page,
                8000,
                $"a[href*='rtn_prd={period}'][href*='rtn_typ=GSTR1'][href*='file_num=1']",
                "a[href*='/returns/auth/api/offline/download/url'][href*='rtn_typ=GSTR1'][href*='file_num=1']",
                "a:has-text('Click here to download - File 1')");

            if (download is null)
            {
                // Task.Delay takes the token, so cancellation also ends the wait between checks,
                // not only the check at the top of the loop.
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                await page.ReloadAsync(new PageReloadOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
                await page.WaitForTimeoutAsync(1200);
                await OpenDownloadTabAsync(page);
            }
        }

        if (download is null)
        {
            // Same exception type as the GSTR-1 branch of DownloadReturnAsync, so callers can
            // handle "not ready" the same way in both flows.
            throw new TimeoutException($"GSTN did not expose the generated GSTR-1 JSON File 1 for {period}.");
        }

        return await SaveDownloadedReturnAsync(
            download,
            GstReturnType.Gstr1,
            "GSTR-1",
            period);
    }

    /// <summary>
    /// Shared entry for the split GSTR-1 flows: dashboard, period, SEARCH, then the GSTR-1 card's
    /// Download or Prepare Offline action. Unlike the GSTR-1 branch of DownloadReturnAsync, a
    /// failing fallback click is not caught here, and the method throws unless the URL shows the
    /// offline download page.
    /// </summary>
    private async Task OpenGstr1OfflineDownloadPageAsync(IPage page, string period, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await EnsureReturnsDashboardAsync(page, cancellationToken);

        var financialYear = GetFinancialYearString(period);
        var quarter = GetQuarterName(period);
        var month = GetMonthName(period);
        await SelectReturnDashboardPeriodAsync(page, financialYear, quarter, month);

        await ClickFirstAvailableAsync(page,
            "button:has-text('SEARCH')",
            "button:has-text('Search')",
            "input[value='SEARCH' i]",
            "input[value='Search' i]",
            "button#searchBtn",
            "button#search");

        await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
        await page.WaitForTimeoutAsync(1200);

        // The anonymous object becomes args in ClickDashboardCardActionButtonScript, so the
        // property name must stay returnName.
        var clicked = await page.EvaluateAsync<string?>(
            ClickDashboardCardActionButtonScript,
            new { returnName = "GSTR-1" });
        if (string.IsNullOrEmpty(clicked))
        {
            await ClickFallbackCardButtonAsync(page, GstReturnType.Gstr1, "GSTR-1");
        }

        await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
        await page.WaitForTimeoutAsync(1800);

        // Only the URL is checked; the page's content is not inspected.
        if (!IsGstr1OfflineDownloadPage(page))
        {
            throw new InvalidOperationException($"GSTR-1 offline download page did not open for {period}. Current URL: {page.Url}");
        }
    }

    /// <summary>
    /// Every click must succeed within 10 seconds or the method throws, naming whether request 1 or
    /// 2 failed. The 1.8-second pause lets the portal register the first request before the second.
    /// </summary>
    private static async Task SubmitGstr1GenerationTwiceAsync(IPage page, string period, CancellationToken cancellationToken)
    {
        await OpenDownloadTabAsync(page);
        for (var clickNumber = 1; clickNumber <= 2; clickNumber++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var clicked = await TryClickFirstAvailableAsync(page, 10000,
                "button:has-text('Generate JSON file to download')",
                "a:has-text('Generate JSON file to download')",
                "button:has-text('GENERATE JSON FILE TO DOWNLOAD')",
                "a:has-text('GENERATE JSON FILE TO DOWNLOAD')",
                "button:has-text('Generate JSON File')",
                "button:has-text('Generate JSON')");
            if (!clicked)
            {
                throw new InvalidOperationException($"GSTR-1 JSON generation request {clickNumber} could not be submitted for {period}.");
            }

            Log.Information("Submitted GSTR-1 JSON generation request {ClickNumber}/2 for period {Period}.", clickNumber, period);
            await page.WaitForTimeoutAsync(1800);
        }
    }

    /// <summary>
    /// Uses the same folder layout as DownloadReturnAsync and returns JSON in the same shape,
    /// always with exactly one downloadedFiles entry.
    /// </summary>
    private static async Task<string> SaveDownloadedReturnAsync(
        IDownload download,
        GstReturnType returnType,
        string returnName,
        string period)
    {
        var downloadDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads",
            "GSTCompliance",
            returnName.Replace("-", string.Empty, StringComparison.OrdinalIgnoreCase));
        Directory.CreateDirectory(downloadDir);

        // The fallback name ends in ".json" here, unlike the ".dat" used by DownloadReturnAsync.
        var suggestedName = string.IsNullOrWhiteSpace(download.SuggestedFilename)
            ? $"{returnName}-{period}-{DateTime.UtcNow:yyyyMMddHHmmss}.json"
            : download.SuggestedFilename;
        ValidateDownloadedFileName(returnType, suggestedName);

        var path = Path.Combine(downloadDir, suggestedName);
        await download.SaveAsAsync(path);
        Log.Information("GST portal file saved. ReturnType={ReturnType}, Period={Period}, Path={Path}", returnType, period, path);

        return System.Text.Json.JsonSerializer.Serialize(new
        {
            source = "GST Portal Playwright",
            returnType = returnType.ToString(),
            period,
            generatedAtUtc = DateTime.UtcNow,
            downloadedFiles = new[]
            {
                new { period, fileName = suggestedName, path }
            }
        });
    }

    /// <summary>
    /// Matching is ordinal on the upper-cased name, so "gstr2b_x.xlsx" passes the GSTR-2B check.
    /// Each supported type has its own rules; any other return type passes without checks. A failed
    /// check throws InvalidOperationException before anything is saved.
    /// </summary>
    private static void ValidateDownloadedFileName(GstReturnType returnType, string fileName)
    {
        var upper = fileName.ToUpperInvariant();
        if (returnType == GstReturnType.Gstr2B)
        {
            if (!upper.Contains("GSTR2B", StringComparison.Ordinal) && !upper.Contains("GSTR-2B", StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"GST portal returned a non-GSTR-2B file while GSTR-2B was selected: {fileName}. Download stopped to prevent wrong data import.");
            }
            return;
        }

        if (returnType == GstReturnType.Gstr1)
        {
            // The R1 patterns accept portal names that carry "R1_" instead of "GSTR1"; any name
            // containing "R1_" passes, which also covers "_R1_".
            if (!upper.Contains("GSTR1", StringComparison.Ordinal)
                && !upper.Contains("GSTR-1", StringComparison.Ordinal)
                && !upper.Contains("_R1_", StringComparison.Ordinal)
                && !upper.Contains("_R1-", StringComparison.Ordinal)
                && !upper.Contains("R1_", StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"GST portal returned a non-GSTR-1 file while GSTR-1 was selected: {fileName}. Download stopped to prevent wrong data import.");
            }
            return;
        }

        if (returnType == GstReturnType.Gstr3B)
        {
            if (!upper.Contains("GSTR3B", StringComparison.Ordinal) && !upper.Contains("GSTR-3B", StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"GST portal returned a non-GSTR-3B file while GSTR-3B was selected: {fileName}. Download stopped to prevent wrong data import.");
            }

            // GSTR-3B is checked on both name and extension; Path.GetExtension returns an empty
            // string for a name without one, which fails every comparison below.
            var extension = Path.GetExtension(fileName);
            if (!extension.Equals(".json", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".xls", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"GST portal returned GSTR-3B file in unsupported format ({fileName}). Supported data formats are JSON, Excel, or filed PDF.");
            }
            return;
        }

        if (returnType == GstReturnType.Einvoice)
        {
            var extension = Path.GetExtension(fileName);
            if (!extension.Equals(".json", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".xls", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".csv", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"GST portal returned E-Invoice file in unsupported format ({fileName}). Supported formats are Excel, CSV, or JSON.");
            }

            // For e-invoices the name marker is advisory: a missing marker is logged, but only the
            // extension can reject the file.
            if (!upper.Contains("EINV", StringComparison.Ordinal)
                && !upper.Contains("E-INVOICE", StringComparison.Ordinal)
                && !upper.Contains("EINVOICE", StringComparison.Ordinal)
                && !upper.Contains("IRN", StringComparison.Ordinal))
            {
                Log.Warning("E-Invoice selected but downloaded file name does not contain E-Invoice/IRN marker. Proceeding because extension is supported. FileName={FileName}", fileName);
            }
        }
    }

    /// <summary>
    /// Safe to call before initialization because it returns when no page exists. A missing Logout
    /// control or any click error is only logged, and the browser stays open.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        if (_page is null)
        {
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            await ClickFirstAvailableAsync(_page, "button:has-text('Logout')", "a:has-text('Logout')");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "GST portal logout click failed.");
        }
    }

    /// <summary>
    /// Closes the context before the browser. Fields are cleared in finally blocks, so even a
    /// failed close leaves the service ready for InitializeBrowserAsync to rebuild. _playwright is
    /// kept.
    /// </summary>
    public async Task CloseBrowserAsync()
    {
        try
        {
            if (_context is not null)
            {
                await _context.CloseAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Error closing browser context");
        }
        finally
        {
            // The page belongs to the context, so it is dropped together with it.
            _context = null;
            _page = null;
        }

        try
        {
            if (_browser is not null)
            {
                await _browser.CloseAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Error closing browser");
        }
        finally
        {
            _browser = null;
        }
    }

    /// <summary>
    /// After this, _playwright is null, and a later InitializeBrowserAsync would create a new one
    /// through its ??= assignment.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await CloseBrowserAsync();
        _playwright?.Dispose();
        _playwright = null;
    }

    /// <summary>
    /// Blocks on the async close and logs any error at debug level, so synchronous disposal does
    /// not throw from browser shutdown.
    /// </summary>
    public void Dispose()
    {
        try
        {
            CloseBrowserAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Error disposing portal automation service.");
        }

        _playwright?.Dispose();
        _playwright = null;
    }

    /// <summary>
    /// The single gate for the public operations: any closed or missing page turns into one clear
    /// error telling the user to start again.
    /// </summary>
    private IPage GetPage()
    {
        if (_page is null || _page.IsClosed)
        {
            throw new InvalidOperationException("GST portal browser is not initialized or was closed. Start the download again to open a fresh browser session.");
        }

        return _page;
    }

    /// <summary>
    /// The comma-joined selector list matches any of them, so the wait ends as soon as one field is
    /// visible, for up to 15 seconds. The fill then walks the list in order and uses the first
    /// visible match, which may be a different element from the one that ended the wait.
    /// </summary>
    private static async Task FillFirstAvailableAsync(IPage page, string value, params string[] selectors)
    {
        var combinedSelector = string.Join(", ", selectors);
        try
        {
            await page.WaitForSelectorAsync(combinedSelector, new PageWaitForSelectorOptions
            {
                State = WaitForSelectorState.Visible,
                Timeout = 15000
            });
        }
        catch (TimeoutException)
        {
            throw new InvalidOperationException($"Could not find any input selector: {string.Join(", ", selectors)} within 15 seconds.");
        }

        foreach (var selector in selectors)
        {
            var locator = page.Locator(selector).First;
            if (await locator.CountAsync() > 0 && await locator.IsVisibleAsync())
            {
                await locator.ScrollIntoViewIfNeededAsync();
                
                // Click the field, clear it, and type slowly like a user.
                await locator.ClickAsync();
                // Clearing first means a half-filled field never keeps stale characters in front
                // of the typed value.
                await locator.FillAsync(string.Empty);
                await locator.PressSequentiallyAsync(value, new LocatorPressSequentiallyOptions { Delay = 25 });
                
                // Fallback to direct fill if typing was not registered
                if (await locator.InputValueAsync() != value)
                {
                    // FillAsync sets the whole value at once when the typed characters did not all
                    // arrive, for example when a script reformatted the field.
                    await locator.FillAsync(value);
                }
                return;
            }
        }

        // Reached when the field that ended the wait is hidden again by the time the list is
        // scanned.
        throw new InvalidOperationException($"Could not find any input selector: {string.Join(", ", selectors)}");
    }

    /// <summary>
    /// Tries a direct fill for 1.2 seconds and accepts it only when the password field reads back
    /// non-empty. Otherwise it focuses the first visible username field, presses Tab into the next
    /// field, selects all, deletes and inserts the password as a single text input. It throws when
    /// no username field is visible.
    /// </summary>
    private static async Task FillPasswordAsync(IPage page, string password, string[] usernameSelectors, string[] passwordSelectors)
    {
        if (await TryFillFirstAvailableAsync(page, password, passwordSelectors, 1200))
        {
            // The read-back uses the same selector order, so it checks the first visible
            // password-like input.
            if (!string.IsNullOrEmpty(await GetInputValueAsync(page, passwordSelectors)))
            {
                return;
            }
        }

        Log.Debug("Direct password fill did not confirm a value. Falling back to keyboard tab flow.");

        // Tab from the username field into the password input and type there.
        foreach (var selector in usernameSelectors)
        {
            var usernameLocator = page.Locator(selector).First;
            if (await usernameLocator.CountAsync() == 0 || !await usernameLocator.IsVisibleAsync())
            {
                continue;
            }

            // Focus moves into the next field in tab order, which is expected to be the password
            // input.
            await usernameLocator.FocusAsync();
            await page.Keyboard.PressAsync("Tab");
            await page.Keyboard.PressAsync("Control+A");
            await page.Keyboard.PressAsync("Backspace");
            // InsertTextAsync inserts the whole text at once, unlike PressSequentiallyAsync, which
            // sends one key per character.
            await page.Keyboard.InsertTextAsync(password);
            return;
        }

        throw new InvalidOperationException("Could not focus username field for keyboard password fallback.");
    }

    /// <summary>
    /// Like FillFirstAvailableAsync but with a caller-chosen wait, a 15 ms typing delay and no
    /// read-back. Only a wait timeout becomes false; other Playwright errors propagate.
    /// </summary>
    private static async Task<bool> TryFillFirstAvailableAsync(IPage page, string value, string[] selectors, int timeoutMilliseconds)
    {
        var combinedSelector = string.Join(", ", selectors);
        try
        {
            await page.WaitForSelectorAsync(combinedSelector, new PageWaitForSelectorOptions
            {
                State = WaitForSelectorState.Visible,
                Timeout = timeoutMilliseconds
            });
        }
        catch (TimeoutException)
        {
            // False here lets FillPasswordAsync fall through to the keyboard route instead of
            // failing.
            return false;
        }
        catch (PlaywrightException ex) when (ex.Message.Contains("Target page, context or browser has been closed", StringComparison.OrdinalIgnoreCase))
        {
            throw;
        }

        foreach (var selector in selectors)
        {
            var locator = page.Locator(selector).First;
            if (await locator.CountAsync() > 0 && await locator.IsVisibleAsync())
            {
                await locator.ScrollIntoViewIfNeededAsync();
                
                // Click the field, clear it, and type slowly like a user.
                await locator.ClickAsync();
                await locator.FillAsync(string.Empty);
                await locator.PressSequentiallyAsync(value, new LocatorPressSequentiallyOptions { Delay = 15 });
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Throwing wrapper over TryClickFirstAvailableAsync with a fixed 15-second window, for steps
    /// that cannot continue without the click.
    /// </summary>
    private static async Task ClickFirstAvailableAsync(IPage page, params string[] selectors)
    {
        if (await TryClickFirstAvailableAsync(page, 15000, selectors))
        {
            return;
        }

        throw new InvalidOperationException($"Could not find any action selector: {string.Join(", ", selectors)} within 15 seconds.");
    }

    /// <summary>
    /// Polls the selectors in list order every 150 ms until the deadline. The first visible one is
    /// force-clicked inside a download wait with the same timeout, and its result is final: a click
    /// that starts no download returns null without trying later selectors. A link found just
    /// before a 5000 ms deadline can stretch the call to nearly 10 seconds.
    /// </summary>
    private static async Task<IDownload?> TryDownloadByClickingFirstAvailableAsync(IPage page, int timeoutMilliseconds, params string[] selectors)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
        // The deadline is only checked between passes, so a pass that has started runs to the end.
        while (DateTime.UtcNow < deadline)
        {
            foreach (var selector in selectors)
            {
                try
                {
                    var locator = page.Locator(selector).First;
                    if (await locator.CountAsync() == 0 || !await locator.IsVisibleAsync())
                    {
                        continue;
                    }

                    await locator.ScrollIntoViewIfNeededAsync();
                    // Force skips Playwright's actionability checks, so the element is clicked
                    // even if it is covered or still animating.
                    return await page.RunAndWaitForDownloadAsync(async () =>
                    {
                        await locator.ClickAsync(new LocatorClickOptions { Force = true });
                    }, new PageRunAndWaitForDownloadOptions { Timeout = timeoutMilliseconds });
                }
                catch (TimeoutException)
                {
                    // Covers both a download that never started and a timeout inside the locator
                    // calls.
                    return null;
                }
                catch (PlaywrightException ex) when (ex.Message.Contains("Execution context was destroyed", StringComparison.OrdinalIgnoreCase)
                    || ex.Message.Contains("Cannot find context with specified id", StringComparison.OrdinalIgnoreCase))
                {
                    // The page navigated during the check; waiting for the new document keeps the
                    // caller's next step from running on a half-loaded page.
                    await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
                    return null;
                }
            }

            await page.WaitForTimeoutAsync(150);
        }

        return null;
    }

    /// <summary>
    /// Submits two generation requests, waits 15 minutes for the portal to prepare the file, then
    /// reloads and checks for the File 1 link up to 12 times, 10 seconds apart. It returns the
    /// download or throws TimeoutException, never null. The whole call can last about 20 minutes.
    /// </summary>
    private static async Task<IDownload?> HandleGstr1JsonDownloadPageAsync(
        IPage page,
        string period,
        CancellationToken cancellationToken)
    {
        await OpenDownloadTabAsync(page);

        for (var clickNumber = 1; clickNumber <= 2; clickNumber++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var clicked = await TryClickFirstAvailableAsync(page, 10000,
                "button:has-text('Generate JSON file to download')",
                "a:has-text('Generate JSON file to download')",
                "button:has-text('GENERATE JSON FILE TO DOWNLOAD')",
                "a:has-text('GENERATE JSON FILE TO DOWNLOAD')",
                "button:has-text('Generate JSON File')",
                "button:has-text('Generate JSON')");
            // A failed click gets one recovery: reload, reopen the DOWNLOAD tab and retry with the
            // two longest labels only.
            if (!clicked)
            {
                await page.ReloadAsync(new PageReloadOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
                await page.WaitForTimeoutAsync(1500);
                await OpenDownloadTabAsync(page);
                clicked = await TryClickFirstAvailableAsync(page, 10000,
                    "button:has-text('Generate JSON file to download')",
                    "a:has-text('Generate JSON file to download')",
                    "button:has-text('GENERATE JSON FILE TO DOWNLOAD')",
                    "a:has-text('GENERATE JSON FILE TO DOWNLOAD')");
            }

            if (!clicked)
            {
                throw new InvalidOperationException($"GSTR-1 JSON generation request {clickNumber} could not be submitted for {period}.");
            }

            Log.Information("Submitted GSTR-1 JSON generation request {ClickNumber}/2 for period {Period}.", clickNumber, period);
            await page.WaitForTimeoutAsync(2000);
        }

        Log.Information("GSTR-1 JSON generation submitted twice for {Period}. Waiting 15 minutes for GSTN preparation.", period);
        // The delay honours the cancellation token, so a cancelled sync does not sit out the full
        // 15 minutes.
        await Task.Delay(TimeSpan.FromMinutes(15), cancellationToken);

        // Each check reloads first so the portal's generation status is current, then opens the
        // DOWNLOAD tab again because a reload can reset the active tab.
        for (var attempt = 1; attempt <= 12; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await page.ReloadAsync(new PageReloadOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
            await page.WaitForTimeoutAsync(1500);
            await OpenDownloadTabAsync(page);
            Log.Information("Checking newly generated GSTR-1 JSON File 1 for {Period}. Attempt {Attempt}/12.", period, attempt);

            var download = await TryDownloadByClickingFirstAvailableAsync(page,
                8000,
                $"a[href*='rtn_prd={period}'][href*='rtn_typ=GSTR1'][href*='file_num=1']",
                "a[href*='/returns/auth/api/offline/download/url'][href*='rtn_typ=GSTR1'][href*='file_num=1']",
                "a:has-text('Click here to download - File 1')");

            if (download is not null)
            {
                Log.Information("Downloaded newly generated GSTR-1 JSON File 1 for {Period}.", period);
                return download;
            }

            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
        }

        // Thrown after 12 misses; DownloadReturnAsync wraps it in its "selector timed out"
        // message.
        throw new TimeoutException($"GSTN did not expose the generated GSTR-1 JSON File 1 for {period} after the preparation window.");
    }

    /// <summary>
    /// Clicks the first tab-like element whose text contains DOWNLOAD. The 1.2-second pause happens
    /// only after a click, and a page without such a tab is left as it is.
    /// </summary>
    private static async Task OpenDownloadTabAsync(IPage page)
    {
        var clicked = await page.EvaluateAsync<bool>(@"() => {
            const candidates = Array.from(document.querySelectorAll(
                'ul.nav-tabs a, ul.nav-tabs li, .nav-tabs a, a.nav-link, button.nav-link, button.tab'));
            const target = candidates.find(el =>
                (el.innerText || '').trim().toUpperCase().includes('DOWNLOAD'));
            if (!target) return false;
            target.click();
            return true;
        }");

        if (clicked)
        {
            await page.WaitForTimeoutAsync(1200);
        }
    }

    /// <summary>
    /// Three stages for a GSTR-1 Excel file: download an existing Excel link, otherwise press an
    /// Excel generate control, then poll 24 times. An element counts as Excel by climbing up to 6
    /// ancestors: the first level whose text has EXCEL without JSON accepts it, the first with JSON
    /// without EXCEL rejects it, and levels with both or neither are skipped. It returns null after
    /// the last attempt.
    /// </summary>
    private static async Task<IDownload?> HandleGstr1ExcelDownloadPageAsync(IPage page)
    {
        var clickedDownloadTab = await page.EvaluateAsync<bool>(@"() => {
            const tabHeaders = Array.from(document.querySelectorAll('ul.nav-tabs a, ul.nav-tabs li, .nav-tabs a, a.nav-link, button.nav-link, button.tab'))
                .filter(el => (el.innerText || '').trim().toUpperCase().includes('DOWNLOAD'));
            if (tabHeaders.length > 0) {
                tabHeaders[0].click();
                return true;
            }
            return false;
        }");
        
        if (clickedDownloadTab)
        {
            Log.Information("Switched to DOWNLOAD tab on offline GSTR-1 page.");
            await page.WaitForTimeoutAsync(2000);
        }

        IDownload? download = null;

        // 1. Try direct Excel Download
        try
        {
            // The script throws when nothing was clicked, which ends the download wait at once
            // instead of after the full five seconds.
            download = await page.RunAndWaitForDownloadAsync(async () =>
            {
                var clickedResult = await page.EvaluateAsync<string?>(@"() => {
                        const isVisible = el => {
                            const style = window.getComputedStyle(el);
                            const rect = el.getBoundingClientRect();
                            return style.visibility !== 'hidden' && style.display !== 'none' && rect.width > 0 && rect.height > 0;
                        };
                        const textOf = el => (el && el.innerText ? el.innerText : '').toUpperCase();
                        
                        const buttons = Array.from(document.querySelectorAll('button, a'))
                            .filter(btn => isVisible(btn) && (
                                textOf(btn).includes('DOWNLOAD') ||
                                textOf(btn).includes('CLICK HERE') ||
                                textOf(btn).includes('FILE 1') ||
                                textOf(btn).includes('EXCEL')
                            ));

                        for (const btn of buttons) {
                            let current = btn;
                            let isExcel = false;
                            for (let depth = 0; current && depth < 6; depth++) {
                                const text = textOf(current);
                                if (text.includes('EXCEL') && !text.includes('JSON')) {
                                    isExcel = true;
                                    break;
                                }
                                if (text.includes('JSON') && !text.includes('EXCEL')) {
                                    isExcel = false;
                                    break;
                                }
                                current = current.parentElement;
                            }
                            if (isExcel) {
                                btn.scrollIntoView({ block: 'center', inline: 'center' });
                                btn.click();
                                return 'Clicked ' + textOf(btn);
                            }
                        }
                        return null;
                    }");
                if (string.IsNullOrWhiteSpace(clickedResult))
                {
                    throw new InvalidOperationException("No GSTR-1 Excel download button found.");
                }
                Log.Information("GSTR-1 Excel download button clicked: {Result}", clickedResult);
            }, new PageRunAndWaitForDownloadOptions { Timeout = 5000 });
        }
        catch (Exception ex)
        {
            // Every failure of the direct attempt, including "no button found", is logged at debug
            // level and leads to generation.
            Log.Debug(ex, "Direct GSTR-1 Excel download not available or failed. Generating Excel file...");
        }

        if (download is not null)
        {
            return download;
        }

        // 2. Click 'Generate Excel File to Download' button
        try
        {
            // Same Excel-versus-JSON ancestor test, applied to GENERATE or PREPARE controls.
            var clickedGenerate = await page.EvaluateAsync<string?>(@"() => {
                const isVisible = el => {
                    const style = window.getComputedStyle(el);
                    const rect = el.getBoundingClientRect();
                    return style.visibility !== 'hidden' && style.display !== 'none' && rect.width > 0 && rect.height > 0;
                };
                const textOf = el => (el && el.innerText ? el.innerText : '').toUpperCase();
                
                const buttons = Array.from(document.querySelectorAll('button, a'))
                    .filter(btn => isVisible(btn) && (
                        textOf(btn).includes('GENERATE') ||
                        textOf(btn).includes('PREPARE')
                    ));

                for (const btn of buttons) {
                    let current = btn;
                    let isExcel = false;
                    for (let depth = 0; current && depth < 6; depth++) {
                        const text = textOf(current);
                        if (text.includes('EXCEL') && !text.includes('JSON')) {
                            isExcel = true;
                            break;
                        }
                        if (text.includes('JSON') && !text.includes('EXCEL')) {
                            isExcel = false;
                            break;
                        }
                        current = current.parentElement;
                    }
                    if (isExcel) {
                        btn.scrollIntoView({ block: 'center', inline: 'center' });
                        btn.click();
                        return 'Clicked ' + textOf(btn);
                    }
                }
                return null;
            }");

            if (!string.IsNullOrWhiteSpace(clickedGenerate))
            {
                Log.Information("GSTR-1 Excel Generation button clicked: {Result}", clickedGenerate);
                await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
                await page.WaitForTimeoutAsync(3000);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to click GSTR-1 Excel Generation button.");
        }

        // 3. Poll for download availability after clicking generation
        var attempts = 24;
        // Each attempt waits up to 4 seconds for a download. Errors from a missing button, a
        // timeout or a navigation are swallowed so the loop moves on to the next attempt.
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            Log.Information("Waiting for generated GSTR-1 Excel download, attempt {Attempt}", attempt);
            try
            {
                download = await page.RunAndWaitForDownloadAsync(async () =>
                {
                    var clickedResult = await page.EvaluateAsync<string?>(@"() => {
                            const isVisible = el => {
                                const style = window.getComputedStyle(el);
                                const rect = el.getBoundingClientRect();
                                return style.visibility !== 'hidden' && style.display !== 'none' && rect.width > 0 && rect.height > 0;
                            };
                            const textOf = el => (el && el.innerText ? el.innerText : '').toUpperCase();
                            
                            const buttons = Array.from(document.querySelectorAll('button, a'))
                                .filter(btn => isVisible(btn) && (
                                    textOf(btn).includes('DOWNLOAD') ||
                                    textOf(btn).includes('CLICK HERE') ||
                                    textOf(btn).includes('FILE 1') ||
                                    textOf(btn).includes('EXCEL')
                                ));

                            for (const btn of buttons) {
                                let current = btn;
                                let isExcel = false;
                                for (let depth = 0; current && depth < 6; depth++) {
                                    const text = textOf(current);
                                    if (text.includes('EXCEL') && !text.includes('JSON')) {
                                        isExcel = true;
                                        break;
                                    }
                                    if (text.includes('JSON') && !text.includes('EXCEL')) {
                                        isExcel = false;
                                        break;
                                    }
                                    current = current.parentElement;
                                }
                                if (isExcel) {
                                    btn.scrollIntoView({ block: 'center', inline: 'center' });
                                    btn.click();
                                    return 'Clicked ' + textOf(btn);
                                }
                            }
                            return null;
                        }");
                    if (string.IsNullOrWhiteSpace(clickedResult))
                    {
                        throw new InvalidOperationException("No GSTR-1 Excel download button found.");
                    }
                }, new PageRunAndWaitForDownloadOptions { Timeout = 4000 });

                if (download is not null)
                {
                    return download;
                }
            }
            catch (TimeoutException) { }
            catch (PlaywrightException) { }
            catch (InvalidOperationException) { }

            // Even attempts reload and reopen the DOWNLOAD tab, odd ones pause 5 seconds, and no
            // reload follows the last attempt.
            if (attempt % 2 == 0 && attempt < attempts)
            {
                Log.Information("Reloading offline return page to refresh GSTR-1 Excel generation status.");
                await page.ReloadAsync(new PageReloadOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
                await page.WaitForTimeoutAsync(2000);
                await page.EvaluateAsync(@"() => {
                    const tabHeaders = Array.from(document.querySelectorAll('ul.nav-tabs a, ul.nav-tabs li, .nav-tabs a, a.nav-link, button.nav-link, button.tab'))
                        .filter(el => (el.innerText || '').trim().toUpperCase().includes('DOWNLOAD'));
                    if (tabHeaders.length > 0) tabHeaders[0].click();
                }");
                await page.WaitForTimeoutAsync(2000);
            }
            else
            {
                await page.WaitForTimeoutAsync(5000);
            }
        }

        return null;
    }

    /// <summary>
    /// Works only from a strict GSTR-2B tile match, and every return path that cannot be sure it
    /// holds the GSTR-2B file yields null. Landing on the GSTR-1 offline URL is treated as a sign
    /// that the wrong tile was opened.
    /// </summary>
    private static async Task<IDownload?> HandleGstr2BDownloadPageAsync(IPage page)
    {
        var clickedTileDownload = await ClickGstr2BTileDownloadAsync(page);
        if (!clickedTileDownload)
        {
            Log.Warning("Could not find a strict GSTR-2B tile Download action. Skipping generic download buttons to avoid downloading the wrong return.");
            return null;
        }

        await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
        await page.WaitForTimeoutAsync(2000);

        // Returning null here leads DownloadReturnAsync to throw, since GSTR-2B gets no generic
        // fallback.
        if (IsGstr1OfflineDownloadPage(page))
        {
            Log.Warning("GSTR-2B selector landed on GSTR-1 offline download URL {Url}. Aborting to prevent wrong file download.", page.Url);
            return null;
        }

        // An Excel link that already exists is downloaded without starting a new generation.
        var immediateDownload = await TryGstr2BGeneratedExcelDownloadAsync(page, 4000);
        if (immediateDownload is not null)
        {
            Log.Information("GSTR-2B Excel downloaded immediately from existing download link.");
            return immediateDownload;
        }

        // The generate control is clicked inside a download wait, so a portal that answers with
        // the file at once is handled here. If generation starts without a download, the click has
        // still happened and the loop below waits for the link.
        var generateDownload = await TryDownloadByClickingFirstAvailableAsync(page, 5000,
            "button:has-text('GENERATE EXCEL FILE TO DOWNLOAD')",
            "button:has-text('Generate Excel File to Download')",
            "button:has-text('Generate Excel')",
            "a:has-text('GENERATE EXCEL FILE TO DOWNLOAD')",
            "a:has-text('Generate Excel File to Download')",
            "a:has-text('Generate Excel')");
        if (generateDownload is not null)
        {
            Log.Information("GSTR-2B Excel downloaded immediately from generate button click.");
            return generateDownload;
        }

        var attempts = 24;
        // 24 attempts of up to 5 seconds each. Attempts 3, 6 through 21 reload the page with a
        // 2-second pause; the others pause 5 seconds.
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            Log.Information("Waiting for generated GSTR-2B Excel download, attempt {Attempt}", attempt);
            if (IsGstr1OfflineDownloadPage(page))
            {
                Log.Warning("GSTR-2B flow reached GSTR-1 offline download URL {Url}. Stopping before wrong download.", page.Url);
                return null;
            }
            var generatedDownload = await TryGstr2BGeneratedExcelDownloadAsync(page, 5000);

            if (generatedDownload is not null)
            {
                return generatedDownload;
            }

            // Every third attempt refreshes the page, and the check at the top of each attempt
            // catches a reload that landed on the GSTR-1 offline page.
            if (attempt % 3 == 0 && attempt < attempts)
            {
                Log.Information("Reloading GSTR-2B download page to refresh generation status.");
                await page.ReloadAsync(new PageReloadOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
                await page.WaitForTimeoutAsync(2000);
            }
            else
            {
                await page.WaitForTimeoutAsync(5000);
            }
        }

        return null;
    }

    /// <summary>
    /// Expects the GSTR-1 page to be open already; a different URL is only logged. It tries the
    /// e-invoice Excel button 24 times with a 5-second download wait each, reloading on attempts 3,
    /// 6 through 21, and returns null when no download starts.
    /// </summary>
    private static async Task<IDownload?> HandleEinvoiceDownloadPageAsync(IPage page, string period, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Log.Information("Looking for exact GSTR-1 button: DOWNLOAD DETAILS FROM E-INVOICES (EXCEL) for {Period}.", period);

        IDownload? download = null;
        // A warning only; DownloadReturnAsync has already checked this URL before calling.
        if (!page.Url.Contains("/returns/auth/gstr1", StringComparison.OrdinalIgnoreCase))
        {
            Log.Warning("E-Invoice Excel download expected GSTR-1 page, but current URL is {Url}.", page.Url);
        }

        var attempts = 24;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Log.Information("Waiting for GSTR-1 E-Invoice Excel download, attempt {Attempt}.", attempt);

            try
            {
                // The script's null result becomes an exception inside the action, so the download
                // wait ends at once when the button is not there.
                download = await page.RunAndWaitForDownloadAsync(async () =>
                {
                    var clicked = await page.EvaluateAsync<string?>(EinvoiceExcelDownloadClickScript);
                    if (string.IsNullOrWhiteSpace(clicked))
                    {
                        throw new InvalidOperationException("No GSTR-1 E-Invoice Excel download action was visible.");
                    }

                    Log.Information("Clicked GSTR-1 E-Invoice Excel action. Context={Context}", clicked);
                }, new PageRunAndWaitForDownloadOptions { Timeout = 5000 });
            }
            catch (InvalidOperationException)
            {
                // The button was not visible on this attempt; the loop waits or reloads and tries
                // again.
                download = null;
            }
            catch (TimeoutException)
            {
                download = null;
            }
            catch (PlaywrightException ex) when (ex.Message.Contains("Execution context was destroyed", StringComparison.OrdinalIgnoreCase)
                || ex.Message.Contains("Cannot find context with specified id", StringComparison.OrdinalIgnoreCase))
            {
                await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
                download = null;
            }

            if (download is not null)
            {
                return download;
            }

            // Every third attempt reloads, because the button's state may change only after the
            // page is refreshed.
            if (attempt % 3 == 0 && attempt < attempts)
            {
                Log.Information("Reloading GSTR-1 page to refresh E-Invoice Excel button state.");
                await page.ReloadAsync(new PageReloadOptions { WaitUntil = WaitUntilState.DOMContentLoaded });
                await page.WaitForTimeoutAsync(1800);
            }
            else
            {
                await page.WaitForTimeoutAsync(5000);
            }
        }

        // DownloadReturnAsync skips its generic fallback for e-invoices, so this null becomes the
        // "Could not find a downloadable file" error.
        return null;
    }

    /// <summary>
    /// A URL substring test; a null URL is treated as an empty string.
    /// </summary>
    private static bool IsGstr1OfflineDownloadPage(IPage page)
    {
        return (page.Url ?? string.Empty)
            .Contains("/returns/auth/gstr/offlinedownload", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the in-page search up to 20 times, 500 ms apart, so the tile has about ten seconds to
    /// render. It returns the description of what was clicked. When every try fails it saves a
    /// debug snapshot and throws.
    /// </summary>
    private static async Task<string> ClickGstr1TileOpenAsync(IPage page)
    {
        string? clicked = null;
        // The whole script runs again on each attempt, so tiles that render late are found without
        // reloading.
        for (var attempt = 1; attempt <= 20; attempt++)
        {
            // First pass: for VIEW (exact text) before PREPARE ONLINE (text contains), each
            // visible button climbs up to 10 ancestors. An ancestor qualifies when it is not BODY,
            // HTML or MAIN, has at most 1800 characters, names GSTR-1 and names no 2B, 3B or
            // CMP-08 return. The first button with any qualifying ancestor is clicked. Second
            // pass, by position: labels under 260 characters naming GSTR-1 are paired with buttons
            // whose centre is within 420 px sideways and up to 420 px below. VIEW wins over
            // PREPARE ONLINE, then the smaller distance. A label centred at (500, 200) and a
            // button at (560, 330) give a distance of 60 + 130 = 190.
            clicked = await page.EvaluateAsync<string?>(@"() => {
                    const isVisible = el => {
                        const style = window.getComputedStyle(el);
                        const rect = el.getBoundingClientRect();
                        return style.visibility !== 'hidden'
                            && style.display !== 'none'
                            && rect.width > 0
                            && rect.height > 0;
                    };
                    const textOf = el => (el && el.innerText ? el.innerText : '').replace(/\s+/g, ' ').trim().toUpperCase();
                    const isGstr1Context = text =>
                        text.includes('GSTR-1') ||
                        text.includes('GSTR1') ||
                        text.includes('GSTR 1') ||
                        text.includes('DETAILS OF OUTWARD SUPPLIES');
                    const hasWrongReturnContext = text =>
                        text.includes('GSTR-2B') ||
                        text.includes('GSTR2B') ||
                        text.includes('GSTR 2B') ||
                        text.includes('GSTR-3B') ||
                        text.includes('GSTR3B') ||
                        text.includes('GSTR 3B') ||
                        text.includes('CMP-08') ||
                        text.includes('CMP08');
                    const isTooBroad = el => ['BODY', 'HTML', 'MAIN'].includes(el.tagName) || textOf(el).length > 1800;

                    const allButtons = Array.from(document.querySelectorAll('button, a, input[type=button], input[type=submit]'))
                        .filter(btn => isVisible(btn));
                    const buttonText = btn => (btn.value || btn.innerText || '').replace(/\s+/g, ' ').trim().toUpperCase();
                    const isWantedAction = (btn, action) => {
                        const text = buttonText(btn);
                        if (action === 'VIEW') return text === 'VIEW';
                        return text.includes(action);
                    };
                    const actions = ['VIEW', 'PREPARE ONLINE'];

                    for (const action of actions) {
                        const buttons = allButtons.filter(btn => isWantedAction(btn, action));
                        for (const btn of buttons) {
                            const contexts = [];
                            let current = btn;
                            for (let depth = 0; current && depth < 10; depth += 1) {
                                const text = textOf(current);
                                if (!isTooBroad(current) && isGstr1Context(text) && !hasWrongReturnContext(text)) {
                                    contexts.push({ element: current, text, length: text.length, action });
                                }
                                current = current.parentElement;
                            }

                            contexts.sort((a, b) => a.length - b.length);
                            if (contexts.length > 0) {
                                btn.scrollIntoView({ block: 'center', inline: 'center' });
                                btn.click();
                                return 'Clicked ' + action + ' on GSTR-1 tile: ' + contexts[0].text.slice(0, 500);
                            }
                        }
                    }

                    const labels = Array.from(document.querySelectorAll('*'))
                        .filter(el => isVisible(el))
                        .map(el => ({ el, text: textOf(el), rect: el.getBoundingClientRect() }))
                        .filter(item =>
                            item.text.length > 0 &&
                            item.text.length < 260 &&
                            isGstr1Context(item.text) &&
                            !hasWrongReturnContext(item.text));

                    let best = null;
                    for (const label of labels) {
                        const labelCenterX = label.rect.left + label.rect.width / 2;
                        const labelCenterY = label.rect.top + label.rect.height / 2;
                        for (const action of actions) {
                            for (const btn of allButtons.filter(candidate => isWantedAction(candidate, action))) {
                                const rect = btn.getBoundingClientRect();
                                const buttonCenterX = rect.left + rect.width / 2;
                                const buttonCenterY = rect.top + rect.height / 2;
                                const isLikelySameCard =
                                    Math.abs(buttonCenterX - labelCenterX) < 420 &&
                                    buttonCenterY > labelCenterY &&
                                    buttonCenterY - labelCenterY < 420;
                                if (!isLikelySameCard) continue;

                                const distance = Math.abs(buttonCenterX - labelCenterX) + Math.abs(buttonCenterY - labelCenterY);
                                if (!best || actions.indexOf(action) < actions.indexOf(best.action) || (action === best.action && distance < best.distance)) {
                                    best = { btn, distance, text: label.text, action };
                                }
                            }
                        }
                    }

                    if (best) {
                        best.btn.scrollIntoView({ block: 'center', inline: 'center' });
                        best.btn.click();
                        return 'Clicked nearest ' + best.action + ' below GSTR-1 label: ' + best.text;
                    }

                    return null;
                }");

            if (!string.IsNullOrWhiteSpace(clicked))
            {
                Log.Information("Clicked GSTR-1 tile for E-Invoice Excel download. Context={Context}", clicked);
                return clicked;
            }

            // Short pause so a dashboard that is still rendering gets another chance.
            await page.WaitForTimeoutAsync(500);
        }

        // The snapshot is taken before throwing so the screen that had no GSTR-1 action is kept
        // for inspection.
        await SaveDebugSnapshotAsync(page, "gstr1_tile_open_action_not_found");
        throw new InvalidOperationException("Could not find/click VIEW or PREPARE ONLINE on the GSTR-1 tile after period search.");
    }

    /// <summary>
    /// Writes a full-page PNG and the page HTML with the same name under
    /// LocalApplicationData/GSTCompliance/PortalDebug. Any failure is logged and swallowed, so a
    /// caller that is about to throw still raises its own exception.
    /// </summary>
    private static async Task SaveDebugSnapshotAsync(IPage page, string reason)
    {
        try
        {
            // Runs of characters outside letters, digits, underscore and hyphen become one
            // underscore, so "tile not found!" becomes "tile_not_found_" and the name is valid as
            // a file name.
            var safeReason = System.Text.RegularExpressions.Regex.Replace(reason, @"[^A-Za-z0-9_-]+", "_");
            var debugDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GSTCompliance",
                "PortalDebug");
            Directory.CreateDirectory(debugDir);
            var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            var screenshotPath = Path.Combine(debugDir, $"{safeReason}_{timestamp}.png");
            var htmlPath = Path.Combine(debugDir, $"{safeReason}_{timestamp}.html");

            // Both files share the stem reason_timestamp, which pairs the screenshot with its
            // HTML.
            await page.ScreenshotAsync(new PageScreenshotOptions
            {
                Path = screenshotPath,
                FullPage = true
            });
            await File.WriteAllTextAsync(htmlPath, await page.ContentAsync());
            Log.Information("Saved GST portal debug snapshot. Reason={Reason}, Screenshot={Screenshot}, Html={Html}", reason, screenshotPath, htmlPath);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not save GST portal debug snapshot for {Reason}.", reason);
        }
    }

    /// <summary>
    /// Returns true only when a Download control was clicked inside a GSTR-2B tile. The tile test
    /// climbs 8 ancestors and keeps the outermost one that names GSTR-2B, names no GSTR-1, GSTR-3B
    /// or CMP-08 return, is not BODY, HTML or MAIN, and has at most 900 characters of text. A
    /// button with no such ancestor is skipped.
    /// </summary>
    private static async Task<bool> ClickGstr2BTileDownloadAsync(IPage page)
    {
        try
        {
            // The returned text is the tile's own text, collapsed and cut to 500 characters, for
            // the log line below.
            var clicked = await page.EvaluateAsync<string?>(@"() => {
                    const isVisible = element => {
                        const style = window.getComputedStyle(element);
                        const rect = element.getBoundingClientRect();
                        return style.visibility !== 'hidden'
                            && style.display !== 'none'
                            && rect.width > 0
                            && rect.height > 0;
                    };

                    const textOf = element => (element && element.innerText ? element.innerText : '').toUpperCase();
                    const isGstr2BText = text => text.includes('GSTR2B') || text.includes('GSTR-2B') || text.includes('GSTR 2B');
                    const hasOtherReturnText = text => text.includes('GSTR-1') || text.includes('GSTR1') || text.includes('GSTR 1') ||
                        text.includes('GSTR-3B') || text.includes('GSTR3B') || text.includes('GSTR 3B') ||
                        text.includes('CMP-08') || text.includes('CMP08');
                    const isTooBroad = element => ['BODY', 'HTML', 'MAIN'].includes(element.tagName) || textOf(element).length > 900;

                    const findReturnTile = button => {
                        let best = null;
                        let current = button;
                        for (let depth = 0; current && depth < 8; depth += 1) {
                            const text = textOf(current);
                            if (isGstr2BText(text) && !hasOtherReturnText(text) && !isTooBroad(current)) {
                                best = current;
                            }

                            current = current.parentElement;
                        }

                        return best;
                    };

                    const buttons = Array.from(document.querySelectorAll('button, a'))
                        .filter(element => isVisible(element) && textOf(element).includes('DOWNLOAD'));

                    for (const button of buttons) {
                        const tile = findReturnTile(button);
                        if (!tile) continue;
                        button.scrollIntoView({ block: 'center', inline: 'center' });
                        button.click();
                        return textOf(tile).replace(/\s+/g, ' ').slice(0, 500);
                    }

                    return null;
                }");
            if (!string.IsNullOrWhiteSpace(clicked))
            {
                Log.Information("Clicked strict GSTR-2B tile Download action. TileText={TileText}", clicked);
                return true;
            }
        }
        catch (Exception ex) when (ex is TimeoutException or PlaywrightException)
        {
            Log.Debug(ex, "Strict GSTR-2B tile Download DOM click failed.");
        }
        // Reached both when the script clicked nothing and after a caught Timeout or Playwright
        // error.
        Log.Warning("No isolated GSTR-2B Download action found. Not using XPath fallback because it can match the shared GSTR-1/GSTR-2B container.");
        return false;
    }

    /// <summary>
    /// Runs Gstr2BDownloadClickScript inside a download wait and returns the download, or null when
    /// nothing matched, the wait timed out or the page navigated mid-check.
    /// </summary>
    private static async Task<IDownload?> TryGstr2BGeneratedExcelDownloadAsync(IPage page, int timeoutMilliseconds)
    {
        try
        {
            string? clickedContext = null;
            // The sentinel exception thrown below ends the wait at once when nothing was clicked;
            // the catch filters on its message so other InvalidOperationExceptions still
            // propagate.
            return await page.RunAndWaitForDownloadAsync(async () =>
            {
                clickedContext = await page.EvaluateAsync<string?>(Gstr2BDownloadClickScript);
                if (string.IsNullOrWhiteSpace(clickedContext))
                {
                    throw new InvalidOperationException("No isolated GSTR-2B generated Excel download action was visible.");
                }

                Log.Information("Clicked GSTR-2B generated Excel download action. Context={Context}", clickedContext);
            }, new PageRunAndWaitForDownloadOptions { Timeout = timeoutMilliseconds });
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("No isolated GSTR-2B", StringComparison.OrdinalIgnoreCase))
        {
            // Only the sentinel from the action lands here.
            return null;
        }
        catch (TimeoutException)
        {
            return null;
        }
        catch (PlaywrightException ex) when (ex.Message.Contains("Execution context was destroyed", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("Cannot find context with specified id", StringComparison.OrdinalIgnoreCase))
        {
            await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
            return null;
        }
    }

    /// <summary>
    /// Locator-based fallback for the dashboard card scripts. Each spelling of the return name is
    /// tried in turn ("GSTR-1", "GSTR 1", "GSTR1", or the 3B forms). It takes containers (.card,
    /// .tile, class containing "col-", or td) holding that text, and within them the first Download
    /// or Prepare Offline control in document order. It checks the current page without waiting and
    /// throws if no spelling yields a visible control.
    /// </summary>
    private static async Task ClickFallbackCardButtonAsync(IPage page, GstReturnType returnType, string returnName)
    {
        // Every type other than GSTR-1, e-invoice included, gets the GSTR-3B keywords.
        var primaryKeyword = returnType == GstReturnType.Gstr1 ? "GSTR-1" : "GSTR-3B";
        var secondaryKeyword = returnType == GstReturnType.Gstr1 ? "GSTR 1" : "GSTR 3B";
        var tertiaryKeyword = returnType == GstReturnType.Gstr1 ? "GSTR1" : "GSTR3B";
        var buttonFound = false;
        
        foreach (var text in new[] { primaryKeyword, secondaryKeyword, tertiaryKeyword })
        {
            // Download and Prepare Offline sit in one selector list, so whichever comes first in
            // the document is clicked; this is not a preference for Download.
            var cardLocator = page.Locator(".card, .tile, div[class*='col-'], td")
                .Filter(new LocatorFilterOptions { HasText = text })
                .Locator("button:has-text('Download'), a:has-text('Download'), button:has-text('Prepare Offline'), a:has-text('Prepare Offline')").First;
            
            if (await cardLocator.CountAsync() > 0 && await cardLocator.IsVisibleAsync())
            {
                await cardLocator.ScrollIntoViewIfNeededAsync();
                await cardLocator.ClickAsync();
                buttonFound = true;
                Log.Information("Clicked card button via fallback scoped locator for {ReturnType} with text '{Text}'.", returnType, text);
                break;
            }
        }

        // DownloadReturnAsync catches this for GSTR-1; in the GSTR-3B branch and in
        // OpenGstr1OfflineDownloadPageAsync it reaches the caller.
        if (!buttonFound)
        {
            throw new InvalidOperationException($"Could not find Download or Prepare Offline button for {returnName} on the dashboard.");
        }
    }

    /// <summary>
    /// Polls the selectors in list order every 150 ms until the deadline and clicks the first
    /// visible one. A navigation during the check ends the call with false after the new document
    /// loads, without polling further. Other errors propagate, and the click itself uses the page's
    /// 45-second default timeout.
    /// </summary>
    private static async Task<bool> TryClickFirstAvailableAsync(IPage page, int timeoutMilliseconds, params string[] selectors)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
        while (DateTime.UtcNow < deadline)
        {
            foreach (var selector in selectors)
            {
                try
                {
                    var locator = page.Locator(selector).First;
                    if (await locator.CountAsync() == 0 || !await locator.IsVisibleAsync())
                    {
                        continue;
                    }

                    await locator.ScrollIntoViewIfNeededAsync();
                    // The click is not forced, so Playwright waits for the element to be stable
                    // and able to receive the click.
                    await locator.ClickAsync();
                    return true;
                }
                catch (PlaywrightException ex) when (ex.Message.Contains("Execution context was destroyed", StringComparison.OrdinalIgnoreCase)
                    || ex.Message.Contains("Cannot find context with specified id", StringComparison.OrdinalIgnoreCase))
                {
                    // Callers treat false as "not clicked" and move on to their next fallback.
                    await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
                    return false;
                }
            }

            await page.WaitForTimeoutAsync(150);
        }

        return false;
    }

    /// <summary>
    /// Null means no selector had a visible match; a visible but blank field gives an empty string.
    /// LoginAsync treats both the same way.
    /// </summary>
    private static async Task<string?> GetInputValueAsync(IPage page, params string[] selectors)
    {
        foreach (var selector in selectors)
        {
            var locator = page.Locator(selector).First;
            if (await locator.CountAsync() > 0 && await locator.IsVisibleAsync())
            {
                return await locator.InputValueAsync();
            }
        }

        return null;
    }

    /// <summary>
    /// The authenticated services area, any returns page under auth, or a dashboard URL counts as
    /// logged in. For example, the welcome URL contains "/services/auth/", while the login URL does
    /// not. Otherwise a visible Returns Dashboard or Logout control decides. A navigation during
    /// the check gives false after the new document loads.
    /// </summary>
    private static async Task<bool> IsLoginCompletedAsync(IPage page)
    {
        try
        {
            if (page.IsClosed)
            {
                return false;
            }

            var url = page.Url ?? string.Empty;
            // Only the URL is used here, so arriving on one of these addresses ends the login loop
            // even before the page has rendered.
            if (url.Contains("/services/auth/", StringComparison.OrdinalIgnoreCase) ||
                url.Contains("/auth/dashboard", StringComparison.OrdinalIgnoreCase) ||
                url.Contains("return.gst.gov.in/returns/auth", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Used when the portal reaches the signed-in state without one of the URL patterns
            // above.
            var selectors = new[]
            {
                "a:has-text('Returns Dashboard')",
                "button:has-text('Returns Dashboard')",
                "a:has-text('Logout')",
                "button:has-text('Logout')"
            };

            foreach (var selector in selectors)
            {
                var locator = page.Locator(selector).First;
                if (await locator.CountAsync() > 0 && await locator.IsVisibleAsync())
                {
                    return true;
                }
            }
        }
        catch (PlaywrightException ex) when (ex.Message.Contains("Execution context was destroyed", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("Cannot find context with specified id", StringComparison.OrdinalIgnoreCase))
        {
            await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
            return false;
        }

        return false;
    }

    /// <summary>
    /// Tries increasingly indirect ways to reach the returns dashboard, checking after each one:
    /// restore a signed-in page, accept the current page, press BACK on an offline download page,
    /// open the dashboard URL directly, press RETURN DASHBOARD, then go through the Services menu.
    /// It throws when the portal shows Access Denied or when every route fails.
    /// </summary>
    private static async Task EnsureReturnsDashboardAsync(IPage page, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Access Denied at the start is taken to mean the session is gone, so the method gives up
        // without trying the routes below.
        if (IsAccessDeniedPage(page))
        {
            throw new InvalidOperationException("GST portal returned Access Denied. Please start a fresh login session and retry the download.");
        }

        // A public portal page has left the signed-in area, so the welcome page is reloaded before
        // anything else is tried.
        if (IsPublicGstPortalPage(page))
        {
            await RestoreLoggedInDashboardAsync(page);
            if (IsAccessDeniedPage(page))
            {
                throw new InvalidOperationException("GST portal returned Access Denied and the logged-in dashboard could not be restored. Please log in again and retry the download.");
            }
        }

        // Often true straight away, because DownloadReturnAsync and the GSTR-1 flows call this
        // repeatedly in the same session.
        if (await IsReturnsDashboardAsync(page))
        {
            return;
        }

        // Offline download URLs contain "returns" but not "dashboard", so they fail the URL test
        // and are handled by pressing BACK.
        if (page.Url != null && page.Url.Contains("offlinedownload", StringComparison.OrdinalIgnoreCase))
        {
            Log.Information("Currently on offline download page. Clicking BACK button to return to dashboard.");
            if (await TryClickFirstAvailableAsync(page, 4000,
                "button:has-text('BACK')",
                "button:has-text('Back')",
                "a:has-text('BACK')",
                "a:has-text('Back')",
                "button#backBtn",
                "button#back"))
            {
                await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
                await page.WaitForTimeoutAsync(2000);
                if (await IsReturnsDashboardAsync(page))
                {
                    return;
                }
            }
        }

        // A direct jump is tried only from the returns host, where the session already covers it.
        if (page.Url != null && page.Url.Contains("return.gst.gov.in", StringComparison.OrdinalIgnoreCase))
        {
            if (await TryAuthenticatedReturnsDashboardUrlAsync(page))
            {
                return;
            }
        }

        // Three seconds is enough for a control that is already on screen; this step does not
        // expect the page to load it.
        if (await TryClickFirstAvailableAsync(page, 3000,
            "button:has-text('RETURN DASHBOARD')",
            "a:has-text('RETURN DASHBOARD')",
            "button:has-text('Return Dashboard')",
            "a:has-text('Return Dashboard')"))
        {
            await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
            await page.WaitForTimeoutAsync(1200);

            if (await IsReturnsDashboardAsync(page))
            {
                return;
            }
        }

        Log.Information("Opening GST returns dashboard from current URL {Url}", page.Url);

        // Opening the menu does not throw; whether it worked is judged by the clicks below.
        await OpenServicesMenuAsync(page);

        // A real mouse click at the label's position is tried first, then an XPath text click,
        // then CSS selectors, each with a 5-second window.
        var clicked = await TryMouseClickExactVisibleTextAsync(page, "Returns Dashboard", 5000);
        if (!clicked)
        {
            clicked = await TryClickExactVisibleTextAsync(page, "Returns Dashboard", 5000);
        }

        if (!clicked)
        {
            clicked = await TryClickFirstAvailableAsync(page, 5000,
                "a[href*='returns/dashboard' i]",
                "a:has-text('Returns Dashboard')",
                "button:has-text('Returns Dashboard')",
                "span:has-text('Returns Dashboard')");
        }

        if (clicked)
        {
            await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);

            // Clicking the menu item can land on Access Denied or the public site; the welcome
            // page is restored, and the check below decides the result.
            if (IsAccessDeniedPage(page) || IsPublicGstPortalPage(page))
            {
                await RestoreLoggedInDashboardAsync(page);
            }

            if (await IsReturnsDashboardAsync(page))
            {
                return;
            }
        }

        // The browser is left open, as the message says, because nothing here closes it.
        throw new InvalidOperationException("Could not open GST Returns Dashboard from the logged-in portal page. Browser remains open for selector tuning.");
    }

    /// <summary>
    /// Waits up to the timeout for a visible a, button, span or div whose whitespace-normalised
    /// full text equals the given text, then force-clicks the first such element in document order.
    /// The text is placed inside a single-quoted XPath literal, so it must not contain an
    /// apostrophe.
    /// </summary>
    private static async Task<bool> TryClickExactVisibleTextAsync(IPage page, string text, int timeoutMilliseconds)
    {
        // normalize-space() looks at all descendant text, so a wrapper whose whole content is the
        // label also matches.
        var selector = $"xpath=//*[self::a or self::button or self::span or self::div][normalize-space()='{text}']";
        try
        {
            await page.WaitForSelectorAsync(selector, new PageWaitForSelectorOptions
            {
                State = WaitForSelectorState.Visible,
                Timeout = timeoutMilliseconds
            });
        }
        catch (TimeoutException)
        {
            return false;
        }

        var locator = page.Locator(selector).First;
        if (await locator.CountAsync() == 0 || !await locator.IsVisibleAsync())
        {
            return false;
        }

        await locator.ScrollIntoViewIfNeededAsync();
        // Force skips actionability checks, so a menu item that is still animating open is clicked
        // anyway.
        await locator.ClickAsync(new LocatorClickOptions { Force = true });
        return true;
    }

    /// <summary>
    /// Tries in turn: hovering "Services" (then "Returns"), clicking "Services", clicking a
    /// "Services" label with a dropdown arrow, and hovering CSS-matched "Services" elements. It
    /// stops when "Returns Dashboard" text is visible. It never throws, and it may return with the
    /// menu closed; the caller's clicks then decide.
    /// </summary>
    private static async Task OpenServicesMenuAsync(IPage page)
    {
        // Kept only for the warning logs when a Services click navigates to the public site.
        var startUrl = page.Url;
        if (await TryMouseHoverExactVisibleTextAsync(page, "Services", 5000))
        {
            await page.WaitForTimeoutAsync(800);
            if (await IsVisibleTextAvailableAsync(page, "Returns Dashboard"))
            {
                return;
            }

            if (await TryMouseHoverExactVisibleTextAsync(page, "Returns", 1500))
            {
                await page.WaitForTimeoutAsync(600);
                if (await IsVisibleTextAvailableAsync(page, "Returns Dashboard"))
                {
                    return;
                }
            }
        }

        // Some menus open only on click; a click that navigates to the public site is undone by
        // restoring the welcome page.
        if (await TryMouseClickExactVisibleTextAsync(page, "Services", 2500))
        {
            await page.WaitForTimeoutAsync(800);
            if (IsPublicGstPortalPage(page))
            {
                Log.Warning("GST Services click navigated to public portal from {StartUrl}. Restoring logged-in dashboard.", startUrl);
                await RestoreLoggedInDashboardAsync(page);
                return;
            }

            if (await IsVisibleTextAvailableAsync(page, "Returns Dashboard"))
            {
                return;
            }

            if (await TryMouseHoverExactVisibleTextAsync(page, "Returns", 1500))
            {
                await page.WaitForTimeoutAsync(600);
                if (await IsVisibleTextAvailableAsync(page, "Returns Dashboard"))
                {
                    return;
                }
            }
        }

        // The arrow variants exist because GetVisibleTextRectAsync compares the trimmed text
        // exactly, so a label drawn with an arrow glyph never matches plain "Services". After this
        // step the method returns whether or not the dashboard item appeared.
        if (await TryMouseClickExactVisibleTextAsync(page, "Services ▾", 1000)
            || await TryMouseClickExactVisibleTextAsync(page, "Services ▼", 1000))
        {
            await page.WaitForTimeoutAsync(800);
            if (IsPublicGstPortalPage(page))
            {
                Log.Warning("GST Services dropdown click navigated to public portal from {StartUrl}. Restoring logged-in dashboard.", startUrl);
                await RestoreLoggedInDashboardAsync(page);
            }

            if (await TryMouseHoverExactVisibleTextAsync(page, "Returns", 1500))
            {
                await page.WaitForTimeoutAsync(600);
            }

            return;
        }

        // Last resort with Playwright text selectors, which match by substring, unlike the
        // exact-text helpers above.
        var selectors = new[]
        {
            "a:has-text('Services')",
            "button:has-text('Services')",
            "span:has-text('Services')"
        };

        foreach (var selector in selectors)
        {
            var locator = page.Locator(selector).First;
            if (await locator.CountAsync() > 0 && await locator.IsVisibleAsync())
            {
                await locator.HoverAsync();
                await page.WaitForTimeoutAsync(800);

                if (await IsVisibleTextAvailableAsync(page, "Returns Dashboard"))
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Polls every 150 ms for an element whose trimmed text equals the given text and moves the
    /// real mouse to its centre, which raises the pointer events a hover menu reacts to. Returns
    /// false if none appears before the deadline.
    /// </summary>
    private static async Task<bool> TryMouseHoverExactVisibleTextAsync(IPage page, string text, int timeoutMilliseconds)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
        while (DateTime.UtcNow < deadline)
        {
            var rect = await GetVisibleTextRectAsync(page, text);
            if (rect is not null)
            {
                // getBoundingClientRect gives viewport coordinates, the same space Playwright's
                // mouse uses, so the centre can be passed without conversion.
                await page.Mouse.MoveAsync((float)rect.CenterX, (float)rect.CenterY);
                return true;
            }

            await page.WaitForTimeoutAsync(150);
        }

        return false;
    }

    /// <summary>
    /// Navigates to the authenticated welcome page with a 10-second limit. Timeouts and Playwright
    /// errors are only logged, so callers must check the resulting page themselves.
    /// </summary>
    private static async Task RestoreLoggedInDashboardAsync(IPage page)
    {
        try
        {
            Log.Information("Restoring GST logged-in dashboard from {Url}", page.Url);
            await page.GotoAsync(GstAuthenticatedWelcomeUrl, new PageGotoOptions
            {
                WaitUntil = WaitUntilState.DOMContentLoaded,
                Timeout = 10000
            });
        }
        catch (Exception ex) when (ex is TimeoutException or PlaywrightException)
        {
            Log.Debug(ex, "Could not restore GST logged-in dashboard.");
        }
    }

    /// <summary>
    /// Same lookup as the hover helper, followed by a real mouse click at the element's centre. No
    /// scrolling happens, so the element has to be inside the viewport.
    /// </summary>
    private static async Task<bool> TryMouseClickExactVisibleTextAsync(IPage page, string text, int timeoutMilliseconds)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
        while (DateTime.UtcNow < deadline)
        {
            var rect = await GetVisibleTextRectAsync(page, text);
            if (rect is not null)
            {
                await page.Mouse.MoveAsync((float)rect.CenterX, (float)rect.CenterY);
                await page.Mouse.ClickAsync((float)rect.CenterX, (float)rect.CenterY);
                return true;
            }

            await page.WaitForTimeoutAsync(150);
        }

        return false;
    }

    /// <summary>
    /// Holds the viewport rectangle from GetVisibleTextRectAsync; X=100, Y=40, Width=80, Height=20
    /// gives a centre of (140, 50).
    /// </summary>
    private sealed record ElementRect(double X, double Y, double Width, double Height)
    {
        public double CenterX => X + Width / 2;
        public double CenterY => Y + Height / 2;
    }

    /// <summary>
    /// Returns the rectangle of the top-most, then left-most, visible a, button, span, li or div
    /// whose trimmed innerText equals the text exactly, or null when there is none. A navigation
    /// that destroys the execution context also gives null.
    /// </summary>
    private static async Task<ElementRect?> GetVisibleTextRectAsync(IPage page, string text)
    {
        try
        {
            // Sorting by top and then left picks the first occurrence on screen, such as a header
            // menu label over a matching label lower on the page.
            var bounds = await page.EvaluateAsync<double[]?>(@"targetText => {
                    const isVisible = element => {
                        const style = window.getComputedStyle(element);
                        const rect = element.getBoundingClientRect();
                        return style.visibility !== 'hidden'
                            && style.display !== 'none'
                            && rect.width > 0
                            && rect.height > 0;
                    };

                    const candidates = Array.from(document.querySelectorAll('a, button, span, li, div'))
                        .filter(element => isVisible(element) && element.innerText && element.innerText.trim() === targetText)
                        .sort((left, right) => {
                            const leftRect = left.getBoundingClientRect();
                            const rightRect = right.getBoundingClientRect();
                            return leftRect.top - rightRect.top || leftRect.left - rightRect.left;
                        });

                    const element = candidates[0];
                    if (!element) {
                        return null;
                    }

                    const rect = element.getBoundingClientRect();
                    return [rect.x, rect.y, rect.width, rect.height];
                }", text);

            // The length test also covers a null result from the script.
            return bounds is { Length: 4 }
                ? new ElementRect(bounds[0], bounds[1], bounds[2], bounds[3])
                : null;
        }
        catch (PlaywrightException ex) when (ex.Message.Contains("Execution context was destroyed", StringComparison.OrdinalIgnoreCase))
        {
            // Only this message is caught; other Playwright errors, including "Cannot find context
            // with specified id", propagate.
            return null;
        }
    }

    /// <summary>
    /// A one-off check with no waiting; callers pause before calling it.
    /// </summary>
    private static async Task<bool> IsVisibleTextAvailableAsync(IPage page, string text)
    {
        return await GetVisibleTextRectAsync(page, text) is not null;
    }

    /// <summary>
    /// The portal's access-denied error page is recognised by URL alone; a null URL counts as not
    /// denied.
    /// </summary>
    private static bool IsAccessDeniedPage(IPage page)
    {
        return (page.Url ?? string.Empty).Contains("/error/accessdenied", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Recognises a closed browser by message text; InitializeBrowserAsync uses it to decide
    /// whether to rebuild the browser.
    /// </summary>
    internal static bool IsBrowserClosedException(Exception ex)
    {
        return ex.Message.Contains("Target page, context or browser has been closed", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("Browser has been closed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Launches Chromium once more after a one-time install when the first launch reports a missing
    /// executable and no GSTC_CHROMIUM_PATH is set. With a configured path, or for any other launch
    /// error, the exception propagates. A second failure after the install also propagates.
    /// </summary>
    private async Task<IBrowser> LaunchChromiumWithInstallRecoveryAsync(bool headless, CancellationToken cancellationToken)
    {
        try
        {
            return await LaunchChromiumAsync(headless);
        }
        catch (PlaywrightException ex) when (IsChromiumMissingException(ex) && ChromiumExecutablePath is null)
        {
            // If the install was already attempted in this process, EnsureChromiumInstalledAsync
            // returns at once and this just retries the launch.
            Log.Warning(ex, "Playwright Chromium browser is missing. Attempting one-time browser installation.");
            await EnsureChromiumInstalledAsync(cancellationToken);
            return await LaunchChromiumAsync(headless);
        }
    }

    /// <summary>
    /// Throws when called before _playwright exists, which is why InitializeBrowserAsync creates
    /// Playwright before launching.
    /// </summary>
    private Task<IBrowser> LaunchChromiumAsync(bool headless)
    {
        if (_playwright is null)
        {
            throw new InvalidOperationException("Playwright is not initialized.");
        }

        // SlowMo adds 80 ms to each browser operation in a visible window and nothing when
        // headless. A null ExecutablePath makes Playwright use its own Chromium.
        return _playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
        {
            Headless = headless,
            SlowMo = headless ? 0 : 80,
            ExecutablePath = ChromiumExecutablePath
        });
    }

    /// <summary>
    /// GSTC_CHROMIUM_PATH names a Chromium already on the machine (e.g. /usr/bin/chromium) to use
    /// instead of Playwright's own download; null when unset, and then the one-time install applies.
    /// </summary>
    private static string? ChromiumExecutablePath =>
        Environment.GetEnvironmentVariable("GSTC_CHROMIUM_PATH") is { Length: > 0 } path ? path : null;

    /// <summary>
    /// When GSTC_PORTAL_URL is set (a stand-in portal, e.g. http://127.0.0.1:5080/), every request
    /// for a gst.gov.in host is fetched from that address with the same path and query and answered
    /// to the page as the portal's own, so the page URLs and every URL check here keep the real host
    /// names. Redirects are not followed (Chromium does not follow a 3xx answered this way either),
    /// so a stand-in moves the page on by script. Unset, the context is left as it is.
    /// </summary>
    private static async Task<IBrowserContext> RouteToStandInPortalAsync(IBrowserContext context)
    {
        // The variable is read each time a context is created, so a change applies only to
        // contexts created afterwards.
        var standIn = Environment.GetEnvironmentVariable("GSTC_PORTAL_URL");
        if (string.IsNullOrWhiteSpace(standIn))
        {
            return context;
        }

        // new Uri throws UriFormatException when the value is not an absolute URI, which ends
        // InitializeBrowserAsync.
        var baseUri = new Uri(standIn);
        // Matches http or https for gst.gov.in and any of its subdomains when a slash follows the
        // host: services.gst.gov.in and return.gst.gov.in match, while "notgst.gov.in" does not,
        // because a dot must come right before "gst" unless the host is exactly gst.gov.in.
        await context.RouteAsync(new System.Text.RegularExpressions.Regex(@"^https?://([^/]+\.)?gst\.gov\.in/", System.Text.RegularExpressions.RegexOptions.IgnoreCase), async route =>
        {
            // PathAndQuery starts with a slash, so combining it with the base keeps the base's
            // scheme, host and port and replaces any path the base had.
            var response = await route.FetchAsync(new RouteFetchOptions
            {
                Url = new Uri(baseUri, new Uri(route.Request.Url).PathAndQuery).ToString(),
                MaxRedirects = 0
            });
            // The fetched response is handed back to the page as the answer to the original
            // request.
            await route.FulfillAsync(new RouteFulfillOptions { Response = response });
        });
        return context;
    }

    /// <summary>
    /// Runs Playwright's own "install chromium" command once per process under the shared lock;
    /// concurrent callers wait and then return without installing again. A non-zero exit code
    /// throws InvalidOperationException.
    /// </summary>
    private static async Task EnsureChromiumInstalledAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The token can cancel only the wait for the lock; once the install has started, it runs
        // to the end.
        await ChromiumInstallLock.WaitAsync(cancellationToken);
        try
        {
            if (_chromiumInstallAttempted)
            {
                return;
            }

            // Set before installing, so a failed or cancelled install is not retried by later
            // launches in this process.
            _chromiumInstallAttempted = true;
            Log.Information("Installing Playwright Chromium browser for GST portal sync.");
            // Task.Run keeps the blocking installer off the caller's thread; its token only
            // prevents a start that has not yet happened.
            var exitCode = await Task.Run(() => Microsoft.Playwright.Program.Main(["install", "chromium"]), cancellationToken);
            if (exitCode != 0)
            {
                throw new InvalidOperationException($"Playwright Chromium installation failed with exit code {exitCode}.");
            }
        }
        finally
        {
            ChromiumInstallLock.Release();
        }
    }

    /// <summary>
    /// Recognises the messages Playwright gives when its browser binary has not been installed;
    /// matching is case-insensitive.
    /// </summary>
    internal static bool IsChromiumMissingException(Exception ex)
    {
        return ex.Message.Contains("Executable doesn't exist", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("playwright.ps1 install", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("Please run the following command", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A URL containing both "returns" and "dashboard" counts as the dashboard. Otherwise a visible
    /// period select, a period label or a Search button does. A navigation during the check returns
    /// false after the new document loads.
    /// </summary>
    private static async Task<bool> IsReturnsDashboardAsync(IPage page)
    {
        try
        {
            var url = page.Url ?? string.Empty;
            // Both words may appear anywhere in the URL, in either case.
            if (url.Contains("returns", StringComparison.OrdinalIgnoreCase) &&
                url.Contains("dashboard", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Each selector is checked once, in order, without waiting, and the first visible
            // match ends the check.
            var selectors = new[]
            {
                "select[name='fin']",
                "select[name='mon']",
                "select[name='financialYear']",
                "select[name='returnPeriod']",
                "select[name='quarter']",
                "text=Return Filing Period",
                "text=Financial Year",
                "text=File Returns",
                "button:has-text('Search')",
                "button:has-text('SEARCH')"
            };

            foreach (var selector in selectors)
            {
                var locator = page.Locator(selector).First;
                if (await locator.CountAsync() > 0 && await locator.IsVisibleAsync())
                {
                    return true;
                }
            }
        }
        catch (PlaywrightException ex) when (ex.Message.Contains("Execution context was destroyed", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("Cannot find context with specified id", StringComparison.OrdinalIgnoreCase))
        {
            await page.WaitForLoadStateAsync(LoadState.DOMContentLoaded);
            return false;
        }

        return false;
    }

    /// <summary>
    /// Navigates straight to the returns dashboard URL with a 10-second limit. On Access Denied it
    /// goes back to the remembered authenticated page and returns false. It returns true only when
    /// the dashboard check passes. Timeouts and Playwright errors give false.
    /// </summary>
    private static async Task<bool> TryAuthenticatedReturnsDashboardUrlAsync(IPage page, string? restoreUrl = null)
    {
        var previousUrl = page.Url;
        // Computed before navigating, because page.Url changes once the direct jump starts; when
        // restoreUrl is null the current URL is used.
        var fallbackUrl = GetAuthenticatedRestoreUrl(restoreUrl ?? previousUrl);

        try
        {
            Log.Information("Opening GST returns dashboard direct fallback from {PreviousUrl}", previousUrl);
            await page.GotoAsync(GstReturnsDashboardUrl, new PageGotoOptions
            {
                WaitUntil = WaitUntilState.DOMContentLoaded,
                Timeout = 10000
            });

            // Going back keeps the session on a signed-in page, so the later menu-based routes in
            // EnsureReturnsDashboardAsync still have a page to start from.
            if (IsAccessDeniedPage(page))
            {
                Log.Warning("GST portal returned Access Denied for direct returns dashboard fallback. Restoring authenticated URL {FallbackUrl}", fallbackUrl);
                if (!string.IsNullOrWhiteSpace(fallbackUrl))
                {
                    await page.GotoAsync(fallbackUrl!, new PageGotoOptions
                    {
                        WaitUntil = WaitUntilState.DOMContentLoaded,
                        Timeout = 10000
                    });
                }
                return false;
            }

            // Falling through to false lets EnsureReturnsDashboardAsync go on to its next route.
            if (await IsReturnsDashboardAsync(page))
            {
                return true;
            }
        }
        catch (Exception ex) when (ex is TimeoutException or PlaywrightException)
        {
            Log.Debug(ex, "Direct returns dashboard fallback failed for {Url}", GstReturnsDashboardUrl);
        }

        return false;
    }

    /// <summary>
    /// Keeps the current URL when it is already inside the authenticated services or returns area;
    /// anything else, such as a public page or an empty string, maps to the welcome page.
    /// </summary>
    private static string? GetAuthenticatedRestoreUrl(string currentUrl)
    {
        if (!string.IsNullOrWhiteSpace(currentUrl) &&
            (currentUrl.Contains("services.gst.gov.in/services/auth", StringComparison.OrdinalIgnoreCase) ||
             currentUrl.Contains("return.gst.gov.in/returns/auth", StringComparison.OrdinalIgnoreCase)))
        {
            return currentUrl;
        }

        return GstAuthenticatedWelcomeUrl;
    }

    /// <summary>
    /// The www host or the bare root exactly, with http or https, counts as public; other
    /// gst.gov.in addresses do not.
    /// </summary>
    private static bool IsPublicGstPortalPage(IPage page)
    {
        var url = page.Url ?? string.Empty;
        return url.Contains("www.gst.gov.in", StringComparison.OrdinalIgnoreCase) ||
               url.Equals("https://gst.gov.in/", StringComparison.OrdinalIgnoreCase) ||
               url.Equals("http://gst.gov.in/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets the three dashboard selects and reads back what they show, trying up to four times;
    /// each try has about 5 seconds of fixed pauses plus up to 15 seconds of waiting per optional
    /// list. It throws with the final visible state when no try shows all three values matching,
    /// compared without regard to case.
    /// </summary>
    private static async Task SelectReturnDashboardPeriodAsync(IPage page, string financialYear, string quarterName, string monthName)
    {
        // The year list is required: a TimeoutException after 15 seconds propagates, and
        // DownloadReturnAsync turns it into its "selector timed out" message.
        await WaitForDashboardSelectOptionAsync(page, "fin", financialYear, required: true);

        // Retries cover selects that reload their options after a change and can reset a value
        // chosen too early.
        for (var attempt = 1; attempt <= 4; attempt++)
        {
            Log.Information("Selecting GST return dashboard period attempt {Attempt}: FY={FinancialYear}, Quarter={Quarter}, Month={Month}", attempt, financialYear, quarterName, monthName);

            await SelectDashboardOptionAsync(page, "fin", financialYear);
            // The quarter list is rebuilt after a year change, so the pause gives it time before
            // the quarter is chosen.
            await page.WaitForTimeoutAsync(2500);

            await WaitForDashboardSelectOptionAsync(page, "quarter", quarterName, required: false);
            await SelectDashboardOptionAsync(page, "quarter", quarterName);
            await page.WaitForTimeoutAsync(1500);

            await WaitForDashboardSelectOptionAsync(page, "mon", monthName, required: false);
            await SelectDashboardOptionAsync(page, "mon", monthName);
            await page.WaitForTimeoutAsync(1000);

            // The read-back compares the visible option texts, not the values set by the script,
            // so a select that reverted is caught.
            var state = await ReadDashboardPeriodStateAsync(page);
            Log.Information("GST return dashboard visible state: FY={FinancialYear}, Quarter={Quarter}, Month={Month}", state.FinancialYear, state.Quarter, state.Month);

            if (string.Equals(state.FinancialYear, financialYear, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(state.Quarter, quarterName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(state.Month, monthName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        var finalState = await ReadDashboardPeriodStateAsync(page);
        throw new InvalidOperationException($"Could not select requested GST return period. Visible state is FY={finalState.FinancialYear}, Quarter={finalState.Quarter}, Period={finalState.Month}.");
    }

    /// <summary>
    /// Holds the visible text of each dashboard select, or "not found" / "not selected" when the
    /// select or its selection is missing.
    /// </summary>
    private sealed record DashboardPeriodState(string FinancialYear, string Quarter, string Month);

    /// <summary>
    /// Waits up to 15 seconds until the named select has an option whose trimmed, lower-cased text
    /// equals or contains the target. A timeout is rethrown only when required is true; otherwise
    /// the caller goes on and the read-back decides.
    /// </summary>
    private static async Task WaitForDashboardSelectOptionAsync(IPage page, string selectName, string optionText, bool required)
    {
        try
        {
            // The doubled quotes are C# verbatim-string escapes, so the script receives
            // select[name="fin"] and similar selectors.
            await page.WaitForFunctionAsync(
                @"args => {
                    const select = document.querySelector(`select[name=""${args.selectName}""]`);
                    if (!select) return false;
                    const target = args.optionText.trim().toLowerCase();
                    return Array.from(select.options).some(option => {
                        const text = (option.textContent || '').trim().toLowerCase();
                        return text === target || text.includes(target);
                    });
                }",
                new { selectName, optionText },
                new PageWaitForFunctionOptions { Timeout = 15000 });
        }
        catch (TimeoutException)
        {
            // For optional lists the timeout is swallowed, and SelectDashboardOptionAsync then
            // just finds no option.
            if (required)
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Picks the first option in list order whose text equals or contains the target, sets it and
    /// fires bubbling input, change and blur events so the page's own listeners see a user-like
    /// change. Returns false when the select or option is missing or the evaluation fails;
    /// SelectReturnDashboardPeriodAsync ignores the result and relies on the read-back.
    /// </summary>
    private static async Task<bool> SelectDashboardOptionAsync(IPage page, string selectName, string visibleText)
    {
        try
        {
            // Setting both select.value and option.selected keeps the DOM state consistent
            // whichever one the page's scripts read.
            return await page.EvaluateAsync<bool>(
                @"args => {
                    const select = document.querySelector(`select[name=""${args.selectName}""]`);
                    if (!select) return false;
                    const target = args.visibleText.trim().toLowerCase();
                    const option = Array.from(select.options).find(item => {
                        const text = (item.textContent || '').trim().toLowerCase();
                        return text === target || text.includes(target);
                    });
                    if (!option) return false;
                    select.value = option.value;
                    option.selected = true;
                    select.dispatchEvent(new Event('input', { bubbles: true }));
                    select.dispatchEvent(new Event('change', { bubbles: true }));
                    select.dispatchEvent(new Event('blur', { bubbles: true }));
                    return true;
                }",
                new { selectName, visibleText });
        }
        catch (Exception ex) when (ex is TimeoutException or PlaywrightException)
        {
            Log.Debug(ex, "GST return dashboard select failed for {SelectName}={VisibleText}", selectName, visibleText);
            return false;
        }
    }

    /// <summary>
    /// Reads the selected option text of the fin, quarter and mon selects in that order.
    /// </summary>
    private static async Task<DashboardPeriodState> ReadDashboardPeriodStateAsync(IPage page)
    {
        var values = await page.EvaluateAsync<string[]>(
            @"() => {
                const valueOf = name => {
                    const select = document.querySelector(`select[name=""${name}""]`);
                    if (!select) return 'not found';
                    const option = select.options[select.selectedIndex];
                    return option ? option.textContent.trim() : 'not selected';
                };

                return [valueOf('fin'), valueOf('quarter'), valueOf('mon')];
            }");

        // ElementAtOrDefault keeps a short or missing array from throwing and fills the gaps with
        // "not found".
        return new DashboardPeriodState(
            values.ElementAtOrDefault(0) ?? "not found",
            values.ElementAtOrDefault(1) ?? "not found",
            values.ElementAtOrDefault(2) ?? "not found");
    }

    /// <summary>
    /// Tries a native select by visible label first; when that is impossible or fails, it clicks
    /// the control and then the first visible list item, link, span or div containing the text,
    /// each click allowed 15 seconds. No matching control also ends in the click helper's
    /// InvalidOperationException.
    /// </summary>
    private static async Task SelectDropdownOptionAsync(IPage page, string dropdownSelector, string optionText)
    {
        // With no match at all the native path is skipped and the click route runs.
        var select = page.Locator(dropdownSelector).First;
        if (await select.CountAsync() > 0)
        {
            try
            {
                // This is a native HTML select dropdown! Select by visible label directly.
                await select.SelectOptionAsync(new SelectOptionValue { Label = optionText });
                return;
            }
            catch
            {
                // Not a native select or failed, fall back to clicking.
            }
        }

        // Custom dropdown fallback
        await ClickFirstAvailableAsync(page, dropdownSelector);
        // The option text goes into quoted :has-text selectors, which match by substring, so a
        // longer option that contains the text can be picked.
        await ClickFirstAvailableAsync(page,
            $"li:has-text('{optionText}')",
            $"a:has-text('{optionText}')",
            $"span:has-text('{optionText}')",
            $"div:has-text('{optionText}')");
    }

    /// <summary>
    /// Indian financial years run from April to March. "052024" gives month 5, year 2024 and
    /// "2024-25"; "022024" gives "2023-24". Non-digit text throws FormatException, and a period
    /// shorter than two characters throws ArgumentOutOfRangeException; the month is not
    /// range-checked here.
    /// </summary>
    private static string GetFinancialYearString(string period)
    {
        // period is MMYYYY
        int month = int.Parse(period.Substring(0, 2));
        // Everything after the first two characters is the year, so "052024" yields 2024.
        int year = int.Parse(period.Substring(2));

        // The two-digit suffix comes from % 100 with D2 padding, so 2099 followed by 2100 gives
        // "2099-00".
        if (month >= 4)
        {
            return $"{year}-{(year + 1) % 100:D2}";
        }
        else
        {
            return $"{year - 1}-{year % 100:D2}";
        }
    }

    /// <summary>
    /// Returns English month names, which must match the dashboard's month option text, since
    /// SelectDashboardOptionAsync and the read-back compare by text. Months outside 1 to 12 throw
    /// ArgumentException.
    /// </summary>
    private static string GetMonthName(string period)
    {
        var month = int.Parse(period.Substring(0, 2));
        return month switch
        {
            1 => "January",
            2 => "February",
            3 => "March",
            4 => "April",
            5 => "May",
            6 => "June",
            7 => "July",
            8 => "August",
            9 => "September",
            10 => "October",
            11 => "November",
            12 => "December",
            _ => throw new ArgumentException("Invalid month in period")
        };
    }

    /// <summary>
    /// Maps the calendar month to its financial-year quarter label, so month 2 gives "Quarter 4
    /// (Jan - Mar)" and month 7 gives "Quarter 2 (Jul - Sep)". The labels must match the
    /// dashboard's quarter option text, and months outside 1 to 12 throw ArgumentException.
    /// </summary>
    private static string GetQuarterName(string period)
    {
        var month = int.Parse(period.Substring(0, 2));
        return (month) switch
        {
            >= 4 and <= 6 => "Quarter 1 (Apr - Jun)",
            >= 7 and <= 9 => "Quarter 2 (Jul - Sep)",
            >= 10 and <= 12 => "Quarter 3 (Oct - Dec)",
            >= 1 and <= 3 => "Quarter 4 (Jan - Mar)",
            _ => throw new ArgumentException("Invalid month in period")
        };
    }
}
