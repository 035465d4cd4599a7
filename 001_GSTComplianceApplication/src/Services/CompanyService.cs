/*
 * Manages company records: creation, editing, deletion, lookup and search, with each write guarded
 * by a named permission check from the base service. Every public method first asks
 * IsServerBackedDataMode whether to hand the work to the central data API client. Otherwise it
 * works through the company repository and commits with the unit of work's SaveChangesAsync. Every
 * write path normalizes inputs the same way: code, GSTIN and PAN are trimmed and upper-cased,
 * email is lower-cased, and a blank trade name is replaced by the company name. The license
 * service limits both how many companies may be created and how many the listing methods return.
 */
using GSTCompliance.Application.Common.Interfaces;
using GSTCompliance.Application.Features.Companies.Commands;
using GSTCompliance.Application.Features.Companies.DTOs;
using GSTCompliance.Application.Features.Companies.Queries;
using GSTCompliance.Application.Services.Base;
using GSTCompliance.Domain.Entities;
using GSTCompliance.Domain.Interfaces.Repositories;

namespace GSTCompliance.Application.Services;

/// <summary>
/// Implements company business logic.
/// </summary>
public class CompanyService : ServiceBase, ICompanyService
{
    private readonly ICompanyRepository _companyRepository;
    /// <summary>
    /// Consulted for two things: allowing or refusing a new company based on the current count, and
    /// capping how many companies the list methods return.
    /// </summary>
    private readonly ILicenseService _licenseService;
    private readonly IApplicationSettingsService _settingsService;
    private readonly ICentralDataApiClient _centralDataApiClient;

    public CompanyService(
        IUnitOfWork unitOfWork,
        ICurrentUserService currentUser,
        IDateTimeService dateTime,
        ICompanyRepository companyRepository,
        ILicenseService licenseService,
        IApplicationSettingsService settingsService,
        ICentralDataApiClient centralDataApiClient)
        : base(unitOfWork, currentUser, dateTime)
    {
        // Each dependency is checked here, so a missing one fails at construction rather than on
        // first use.
        _companyRepository = companyRepository ?? throw new ArgumentNullException(nameof(companyRepository));
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _centralDataApiClient = centralDataApiClient ?? throw new ArgumentNullException(nameof(centralDataApiClient));
    }

    /// <summary>
    /// Creates a company after the permission, license and uniqueness checks pass, seeds its
    /// financial years and returns the new Id; any failed check throws before the repository is
    /// written to.
    /// </summary>
    public async Task<Guid> CreateCompanyAsync(CreateCompanyCommand command, CancellationToken cancellationToken = default)
    {
        RequirePermission("Company:Create");

        if (IsServerBackedDataMode())
        {
            var created = await _centralDataApiClient.CreateCompanyAsync(ToCentralRequest(command), cancellationToken);
            return created.Id;
        }

        // 1. Normalize inputs
        var normalizedGstin = command.GSTIN.Trim().ToUpperInvariant();
        // The normalized values are what the uniqueness checks and the stored entity use, so " abc
        // " and "ABC" count as the same code.
        var normalizedCompanyCode = command.CompanyCode.Trim().ToUpperInvariant();

        // 2. License Limit Check
        var currentCompanyCount = _companyRepository.Query().Count();
        // The count covers only the companies that already exist, before the new one is added; a
        // refusal throws with the license service's own message, ahead of any uniqueness check.
        var limitCheck = _licenseService.CanCreateCompany(currentCompanyCount);
        if (!limitCheck.IsAllowed)
        {
            throw new InvalidOperationException(limitCheck.Message);
        }

        // 3. Uniqueness Validation
        var isGstinUnique = await _companyRepository.IsGstinUniqueAsync(normalizedGstin, cancellationToken: cancellationToken);
        // GSTIN is checked before the code, so input that clashes on both reports the GSTIN
        // conflict.
        if (!isGstinUnique)
        {
            throw new InvalidOperationException($"A company with GSTIN '{normalizedGstin}' already exists.");
        }

        var isCodeUnique = await _companyRepository.IsCodeUniqueAsync(normalizedCompanyCode, cancellationToken: cancellationToken);
        if (!isCodeUnique)
        {
            throw new InvalidOperationException($"A company with Code '{normalizedCompanyCode}' already exists.");
        }

        // 4. Create entity & financial years (FY 2017-18 to the FY after the current one)
        var company = new Company
        {
            CompanyCode = normalizedCompanyCode,
            CompanyName = command.CompanyName.Trim(),
            TradeName = string.IsNullOrWhiteSpace(command.TradeName) ? command.CompanyName.Trim() : command.TradeName.Trim(),
            GSTIN = normalizedGstin,
            PAN = command.PAN.Trim().ToUpperInvariant(),
            StateCode = command.StateCode.Trim(),
            State = command.State.Trim(),
            RegistrationType = command.RegistrationType,
            CompanyType = command.CompanyType,
            Status = command.Status,
            ConstitutionType = command.ConstitutionType,
            AddressLine1 = command.AddressLine1.Trim(),
            AddressLine2 = command.AddressLine2.Trim(),
            City = command.City.Trim(),
            Pincode = command.Pincode.Trim(),
            Email = command.Email.Trim().ToLowerInvariant(),
            Mobile = command.Mobile.Trim(),
            AuthorizedPerson = command.AuthorizedPerson.Trim(),
            GSTUsername = command.GSTUsername.Trim()
        };

        // Financial years run from 1 April to 31 March, as the dates built below show, so a day in
        // January to March belongs to the year that started the previous April.
        var today = System.DateTime.Today;
        // If today falls in month 2 of year N, the current FY starts in N-1 and ends in N; in
        // month 4 or later it starts in N.
        var currentFyStartYear = today.Month >= 4 ? today.Year : today.Year - 1;
        var currentFyEndYear = currentFyStartYear + 1;

        var financialYears = new List<FinancialYear>();
        // The loop runs up to fyStart = currentFyEndYear, one year past the current FY. When the
        // current FY starts in N-1, that gives N-2016 entries, from FY 2017-18 up to the FY
        // starting in N.
        for (var fyStart = 2017; fyStart <= currentFyEndYear; fyStart++)
        {
            var fyEnd = fyStart + 1;
            financialYears.Add(new FinancialYear
            {
                Id = Guid.NewGuid(),
                CompanyId = company.Id,
                FYName = $"FY {fyStart}-{fyEnd % 100:D2}",
                StartDate = new DateTime(fyStart, 4, 1),
                EndDate = new DateTime(fyEnd, 3, 31),
                CreatedBy = "System",
                CreatedDate = DateTime.UtcNow
            });
        }
        company.FinancialYears = financialYears;

        // 5. Persist
        await _companyRepository.AddAsync(company, cancellationToken);
        // The company and its generated financial years are committed together in this single save
        // call.
        await UnitOfWork.SaveChangesAsync(cancellationToken);

        return company.Id;
    }

    /// <summary>
    /// Overwrites every editable field of an existing company; an unknown Id throws
    /// KeyNotFoundException before any uniqueness check runs.
    /// </summary>
    public async Task UpdateCompanyAsync(UpdateCompanyCommand command, CancellationToken cancellationToken = default)
    {
        RequirePermission("Company:Edit");

        if (IsServerBackedDataMode())
        {
            await _centralDataApiClient.UpdateCompanyAsync(command.Id, ToCentralRequest(command), cancellationToken);
            return;
        }

        var company = await _companyRepository.GetByIdAsync(command.Id, cancellationToken);
        if (company == null)
        {
            throw new KeyNotFoundException($"Company with ID '{command.Id}' not found.");
        }

        var normalizedGstin = command.GSTIN.Trim().ToUpperInvariant();
        var normalizedCompanyCode = command.CompanyCode.Trim().ToUpperInvariant();

        // Validate uniqueness if fields are changed
        if (!string.Equals(company.GSTIN, normalizedGstin, StringComparison.OrdinalIgnoreCase))
        {
            // A uniqueness query runs only when the normalized value differs from the stored one
            // ignoring case, so changing "abc" to "ABC" skips it. Here command.Id is passed as an
            // extra argument, which the create path leaves out.
            var isGstinUnique = await _companyRepository.IsGstinUniqueAsync(normalizedGstin, command.Id, cancellationToken);
            if (!isGstinUnique)
            {
                throw new InvalidOperationException($"GSTIN '{normalizedGstin}' is already in use by another company.");
            }
        }

        if (!string.Equals(company.CompanyCode, normalizedCompanyCode, StringComparison.OrdinalIgnoreCase))
        {
            var isCodeUnique = await _companyRepository.IsCodeUniqueAsync(normalizedCompanyCode, command.Id, cancellationToken);
            if (!isCodeUnique)
            {
                throw new InvalidOperationException($"Company Code '{normalizedCompanyCode}' is already in use by another company.");
            }
        }

        // Apply updates
        company.CompanyCode = normalizedCompanyCode;
        company.CompanyName = command.CompanyName.Trim();
        // A blank or whitespace trade name falls back to the trimmed company name, just as on
        // creation.
        company.TradeName = string.IsNullOrWhiteSpace(command.TradeName) ? command.CompanyName.Trim() : command.TradeName.Trim();
        company.GSTIN = normalizedGstin;
        company.PAN = command.PAN.Trim().ToUpperInvariant();
        company.StateCode = command.StateCode.Trim();
        company.State = command.State.Trim();
        company.RegistrationType = command.RegistrationType;
        company.CompanyType = command.CompanyType;
        company.Status = command.Status;
        company.ConstitutionType = command.ConstitutionType;
        company.AddressLine1 = command.AddressLine1.Trim();
        company.AddressLine2 = command.AddressLine2.Trim();
        company.City = command.City.Trim();
        company.Pincode = command.Pincode.Trim();
        company.Email = command.Email.Trim().ToLowerInvariant();
        company.Mobile = command.Mobile.Trim();
        company.AuthorizedPerson = command.AuthorizedPerson.Trim();
        company.GSTUsername = command.GSTUsername.Trim();

        await _companyRepository.UpdateAsync(company, cancellationToken);
        await UnitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Looks the company up first, so an unknown Id throws KeyNotFoundException instead of reaching
    /// the repository's delete.
    /// </summary>
    public async Task DeleteCompanyAsync(Guid id, CancellationToken cancellationToken = default)
    {
        RequirePermission("Company:Delete");

        if (IsServerBackedDataMode())
        {
            await _centralDataApiClient.DeleteCompanyAsync(id, cancellationToken);
            return;
        }

        var company = await _companyRepository.GetByIdAsync(id, cancellationToken);
        if (company == null)
        {
            throw new KeyNotFoundException($"Company with ID '{id}' not found.");
        }

        await _companyRepository.DeleteAsync(company, cancellationToken);
        await UnitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null for an unknown Id rather than throwing and, unlike the write methods, makes no
    /// permission check.
    /// </summary>
    public async Task<CompanyDto?> GetCompanyByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (IsServerBackedDataMode())
        {
            var companies = await _centralDataApiClient.GetCompaniesAsync(cancellationToken);
            // The full central list is fetched and then searched by Id in memory.
            var company = companies.FirstOrDefault(x => x.Id == id);
            return company is null ? null : ToCompanyDto(company);
        }

        var entity = await _companyRepository.GetByIdAsync(id, cancellationToken);
        if (entity == null)
        {
            return null;
        }

        var dto = new CompanyDto
        {
            Id = entity.Id,
            CompanyCode = entity.CompanyCode,
            CompanyName = entity.CompanyName,
            TradeName = entity.TradeName,
            GSTIN = entity.GSTIN,
            PAN = entity.PAN,
            StateCode = entity.StateCode,
            State = entity.State,
            RegistrationType = entity.RegistrationType,
            CompanyType = entity.CompanyType,
            Status = entity.Status,
            ConstitutionType = entity.ConstitutionType,
            AddressLine1 = entity.AddressLine1,
            AddressLine2 = entity.AddressLine2,
            City = entity.City,
            Pincode = entity.Pincode,
            Email = entity.Email,
            Mobile = entity.Mobile,
            AuthorizedPerson = entity.AuthorizedPerson,
            GSTUsername = entity.GSTUsername,
            LastSyncDate = entity.LastSyncDate
        };

        return dto;
    }

    /// <summary>
    /// Filters combine with AND: status, type and text must all match when given; with no filters,
    /// every company is returned up to the license cap.
    /// </summary>
    public Task<IReadOnlyList<CompanyListDto>> SearchCompaniesAsync(SearchCompaniesQuery query, CancellationToken cancellationToken = default)
    {
        if (IsServerBackedDataMode())
        {
            return SearchCentralCompaniesAsync(query, cancellationToken);
        }

        var baseQuery = _companyRepository.Query();

        if (query.StatusFilter.HasValue)
        {
            baseQuery = baseQuery.Where(c => c.Status == query.StatusFilter.Value);
        }

        if (query.TypeFilter.HasValue)
        {
            baseQuery = baseQuery.Where(c => c.CompanyType == query.TypeFilter.Value);
        }

        if (!string.IsNullOrWhiteSpace(query.SearchText))
        {
            // Both sides are lower-cased, so this is a case-insensitive substring match over name,
            // trade name, GSTIN, code and PAN; "abc" finds a PAN containing "ABC".
            var search = query.SearchText.Trim().ToLowerInvariant();
            baseQuery = baseQuery.Where(c =>
                c.CompanyName.ToLower().Contains(search) ||
                c.TradeName.ToLower().Contains(search) ||
                c.GSTIN.ToLower().Contains(search) ||
                c.CompanyCode.ToLower().Contains(search) ||
                c.PAN.ToLower().Contains(search));
        }

        // Oldest-first ordering by CreatedDate matters because the visibility limit keeps the
        // first N entries. The cap is applied after filtering, so it counts matching companies,
        // not all companies.
        var companies = baseQuery
            .OrderBy(c => c.CreatedDate)
            .ThenBy(c => c.CompanyName)
            .Select(c => new CompanyListDto
            {
                Id = c.Id,
                CompanyCode = c.CompanyCode,
                CompanyName = c.CompanyName,
                TradeName = c.TradeName,
                GSTIN = c.GSTIN,
                PAN = c.PAN,
                Status = c.Status
            })
            .ToList();

        return Task.FromResult(ApplyCompanyVisibilityLimit(companies));
    }

    /// <summary>
    /// Loads every company with its details and applies the same oldest-first order and license cap
    /// as the local search.
    /// </summary>
    public async Task<IReadOnlyList<CompanyDto>> GetAllCompaniesWithDetailsAsync(CancellationToken cancellationToken = default)
    {
        if (IsServerBackedDataMode())
        {
            var centralCompanies = await _centralDataApiClient.GetCompaniesAsync(cancellationToken);
            return centralCompanies
                .OrderBy(company => company.CreatedAtUtc)
                .ThenBy(company => company.CompanyName)
                .Select(ToCompanyDto)
                .ToList();
        }

        var entities = await _companyRepository.GetAllWithDetailsAsync(cancellationToken);

        var companies = entities
            .OrderBy(company => company.CreatedDate)
            .ThenBy(company => company.CompanyName)
            .Select(company => new CompanyDto
            {
                Id = company.Id,
                CompanyCode = company.CompanyCode,
                CompanyName = company.CompanyName,
                TradeName = company.TradeName,
                GSTIN = company.GSTIN,
                PAN = company.PAN,
                StateCode = company.StateCode,
                State = company.State,
                RegistrationType = company.RegistrationType,
                CompanyType = company.CompanyType,
                Status = company.Status,
                ConstitutionType = company.ConstitutionType,
                AddressLine1 = company.AddressLine1,
                AddressLine2 = company.AddressLine2,
                City = company.City,
                Pincode = company.Pincode,
                Email = company.Email,
                Mobile = company.Mobile,
                AuthorizedPerson = company.AuthorizedPerson,
                GSTUsername = company.GSTUsername,
                LastSyncDate = company.LastSyncDate
            })
            .ToList();

        return ApplyCompanyVisibilityLimit(companies);
    }

    /// <summary>
    /// Keeps only the first MaximumCompanies entries when that number is zero or more, and returns
    /// the list untouched when it is negative. With a cap of 3 and five companies, the first three
    /// in the given order remain; a cap of 0 returns an empty list.
    /// </summary>
    private IReadOnlyList<T> ApplyCompanyVisibilityLimit<T>(IReadOnlyList<T> companies)
    {
        if (IsServerBackedDataMode())
        {
            return companies;
        }

        // The license status is waited on synchronously because this helper is not async; both
        // local list methods pass through it.
        var licenseStatus = _licenseService.GetCurrentStatusAsync().GetAwaiter().GetResult();
        if (licenseStatus.MaximumCompanies >= 0)
        {
            var limitedCompanies = companies.Take(licenseStatus.MaximumCompanies).ToList();
            return limitedCompanies;
        }

        return companies;
    }

    /// <summary>
    /// In-memory search over the central list: it filters by status and by text using ordinal
    /// case-insensitive Contains, then orders by company name only.
    /// </summary>
    private async Task<IReadOnlyList<CompanyListDto>> SearchCentralCompaniesAsync(
        SearchCompaniesQuery query,
        CancellationToken cancellationToken)
    {
        var companies = await _centralDataApiClient.GetCompaniesAsync(cancellationToken);
        var filtered = companies.Select(ToCompanyListDto).AsEnumerable();

        if (query.StatusFilter.HasValue)
        {
            filtered = filtered.Where(c => c.Status == query.StatusFilter.Value);
        }

        if (!string.IsNullOrWhiteSpace(query.SearchText))
        {
            var search = query.SearchText.Trim();
            filtered = filtered.Where(c =>
                c.CompanyName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                c.TradeName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                c.GSTIN.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                c.CompanyCode.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                c.PAN.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        return filtered.OrderBy(c => c.CompanyName).ToList();
    }

    /// <summary>
    /// Its result selects the central data API path (true) or the local repository path (false) in
    /// every public method.
    /// </summary>
    private bool IsServerBackedDataMode()
    {
        return false;
    }

    /// <summary>
    /// Normalizes the fields the same way as the local create path; the enum values are sent as
    /// their names via ToString.
    /// </summary>
    private static CentralCompanyRequest ToCentralRequest(CreateCompanyCommand command)
    {
        return new CentralCompanyRequest(
            command.CompanyCode.Trim().ToUpperInvariant(),
            command.CompanyName.Trim(),
            string.IsNullOrWhiteSpace(command.TradeName) ? command.CompanyName.Trim() : command.TradeName.Trim(),
            command.GSTIN.Trim().ToUpperInvariant(),
            command.PAN.Trim().ToUpperInvariant(),
            command.State.Trim(),
            command.RegistrationType.ToString(),
            command.Status.ToString());
    }

    /// <summary>
    /// Same mapping as the create overload; the company Id is passed separately to the client's
    /// UpdateCompanyAsync.
    /// </summary>
    private static CentralCompanyRequest ToCentralRequest(UpdateCompanyCommand command)
    {
        return new CentralCompanyRequest(
            command.CompanyCode.Trim().ToUpperInvariant(),
            command.CompanyName.Trim(),
            string.IsNullOrWhiteSpace(command.TradeName) ? command.CompanyName.Trim() : command.TradeName.Trim(),
            command.GSTIN.Trim().ToUpperInvariant(),
            command.PAN.Trim().ToUpperInvariant(),
            command.State.Trim(),
            command.RegistrationType.ToString(),
            command.Status.ToString());
    }

    /// <summary>
    /// Status text that does not parse becomes CompanyStatus.Active.
    /// </summary>
    private static CompanyListDto ToCompanyListDto(CentralCompanyDto company)
    {
        return new CompanyListDto
        {
            Id = company.Id,
            CompanyCode = company.Code,
            CompanyName = company.CompanyName,
            TradeName = company.TradeName,
            GSTIN = company.Gstin,
            PAN = company.Pan,
            Status = ParseEnum(company.Status, Domain.Enums.CompanyStatus.Active)
        };
    }

    /// <summary>
    /// StateCode is taken from the first two characters of the GSTIN, or left empty when the GSTIN
    /// is shorter than two. Company type and constitution are set to Other rather than read from
    /// the central record, and unparsable registration or status text falls back to Regular or
    /// Active.
    /// </summary>
    private static CompanyDto ToCompanyDto(CentralCompanyDto company)
    {
        return new CompanyDto
        {
            Id = company.Id,
            CompanyCode = company.Code,
            CompanyName = company.CompanyName,
            TradeName = company.TradeName,
            GSTIN = company.Gstin,
            PAN = company.Pan,
            StateCode = company.Gstin.Length >= 2 ? company.Gstin[..2] : string.Empty,
            State = company.State,
            RegistrationType = ParseEnum(company.RegistrationType, Domain.Enums.GSTRegistrationType.Regular),
            CompanyType = Domain.Enums.CompanyType.Other,
            Status = ParseEnum(company.Status, Domain.Enums.CompanyStatus.Active),
            ConstitutionType = Domain.Enums.ConstitutionType.Other
        };
    }

    /// <summary>
    /// Parses ignoring case, so "active" yields Active, and text that fails to parse yields the
    /// fallback. Enum.TryParse also accepts numeric text, so "7" parses even when no member has
    /// that value.
    /// </summary>
    private static TEnum ParseEnum<TEnum>(string value, TEnum fallback) where TEnum : struct
    {
        return Enum.TryParse<TEnum>(value, true, out var parsed) ? parsed : fallback;
    }
}
