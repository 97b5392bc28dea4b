using Microsoft.Extensions.Localization;
using Melteria.Masterdata.Localization;
using Melteria.UserManagement.Localization;
using Melteria.UserManagement.Helper;
using Melteria.UserManagement.Helper.Dto;
using NPOI.HSSF.Util;
using NPOI.OpenXmlFormats.Dml;
using NPOI.SS.Formula.Functions;
using NPOI.SS.UserModel;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Melteria.UserManagement;

/// <summary>
/// Base for list services. T carries the paging input, and subclasses only supply GetListAsync and,
/// if needed, ExcludedColumns.
/// </summary>
public abstract class UserManagementAppService<T, TDto> : ApplicationService
        where T : PagedAndSortedResultRequestDto
        where TDto : class
{
    protected IStringLocalizer<MasterdataResource> Localizer;
    public abstract Task<ResultDto<PagedResultDto<TDto>>> GetListAsync(T input);

    /// <summary>
    /// Gets the list of columns to be excluded in the export.
    /// Subclasses should override this to specify columns to exclude.
    /// </summary>
    protected virtual string[] ExcludedColumns => new string[] { "Id" };

    /// <summary>
    /// Localized resource and mapper context are set here so every derived service uses this
    /// module's texts and maps.
    /// </summary>
    protected UserManagementAppService(IStringLocalizer<MasterdataResource> localizer)
    {
        LocalizationResource = typeof(UserManagementResource);
        ObjectMapperContext = typeof(UserManagementApplicationModule);
        Localizer = localizer;
    }

    /// <summary>
    /// Exports the list of items from the specified input to an Excel file after localizing headers.
    /// </summary>
    public virtual async Task<IRemoteStreamContent> ExportAsync(T input)
    {


        // This cap is static and shared by the whole process. It is raised so a request for
        // int.MaxValue rows is not limited, making the export return the full list unpaged.
        Volo.Abp.Application.Dtos.LimitedResultRequestDto.MaxMaxResultCount = int.MaxValue;
        input.MaxResultCount = int.MaxValue;

        ResultDto<PagedResultDto<TDto>> result;
        try
        {
            result = await GetListAsync(input);
        }
        finally
        {
            // Puts the shared cap back to 1000 once the list is loaded, or has failed, so later
            // paged requests are limited again.
            Volo.Abp.Application.Dtos.LimitedResultRequestDto.MaxMaxResultCount = 1000;
        }
        var items = result.Value.Items;

        // Generate unique temporary file path
        string tempFilePath = Path.GetTempPath() + Guid.NewGuid().ToString() + ".xlsx";

        // Export using NPOI (pass Localizer to ensure headers respect culture)
        ExcelHelper.ExportListToExcel<TDto>(
         items,
            Localizer,
            tempFilePath,
            ExcludedColumns);

        // Open stream for download
        var fileStream = new FileStream(tempFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);

        // Create remote stream to return
        var content = new RemoteStreamContent(
            fileStream,
            "data.xlsx",
           null,
            null,
            true
        );

        // The returned content holds the temp file stream open. The caller disposes it when the
        // download ends, and the temp file is deleted then.
        return content;
    }
}
