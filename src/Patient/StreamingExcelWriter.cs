using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NPOI.SS.UserModel;
using NPOI.XSSF.Streaming;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Melteria.Masterdata.Localization;
using Volo.Abp.DependencyInjection;

namespace Melteria.UserManagement.Patient;

/// <summary>
/// Streaming Excel writer using NPOI SXSSF
/// Writes patient data to a temp file and returns it as a MemoryStream
/// Optimized for 100k+ records with batch row writing
/// </summary>
public class StreamingExcelWriter : ITransientDependency
{
    private readonly IStringLocalizer<MasterdataResource> _localizer;
    private readonly ILogger<StreamingExcelWriter> _logger;

    
    private const int RowsInMemory = 100; // SXSSF keeps only 100 rows in memory
    private const int RecordsPerSheet = 50_000; // Excel row limit protection
    private const int BatchWriteSize = 500; // Write rows in batches
    private const int GcFrequency = 1_000; // GC every 1000 records

    public StreamingExcelWriter(
        IStringLocalizer<MasterdataResource> localizer,
        ILogger<StreamingExcelWriter> logger)
    {
        _localizer = localizer;
        _logger = logger;
    }

    /// <summary>
    /// Creates Excel with NPOI SXSSF via a temp file, then copies it into a MemoryStream.
    /// The temp file is always deleted afterwards.
    /// </summary>
    public async Task<Stream> WriteToStreamAsync(
        IAsyncEnumerable<PatientExportData> patientStream,
        long estimatedCount,
        CancellationToken cancellationToken = default)
    {
        // Use temp file approach (proven to work with large datasets)
        // Temp file path with proper extension
        string tempFilePath = Path.GetTempFileName();
        // GetTempFileName creates an empty file at this path. ChangeExtension yields a second
        // path, so both files are deleted in finally.
        string placeholderFilePath = tempFilePath;
        tempFilePath = Path.ChangeExtension(tempFilePath, ".xlsx");

        try
        {
            // Write to temp file first (NPOI handles this efficiently)
            await WriteToFileAsync(patientStream, tempFilePath, cancellationToken);

            // Read from temp file into MemoryStream
            var resultStream = new MemoryStream();
            // WriteToFileAsync has already closed the file, so it can be reopened for reading
            // here.
            using (var fileStream = new FileStream(
                tempFilePath,
                FileMode.Open,
                FileAccess.Read))
            {
                await fileStream.CopyToAsync(resultStream, cancellationToken);
            }
            // Rewound so the caller reads from the first byte.
            resultStream.Position = 0;

            return resultStream;
        }
        finally
        {
            // Always delete temp file
            try
            {
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }

                // The placeholder exists even when writing failed or was cancelled.
                if (File.Exists(placeholderFilePath))
                {
                    File.Delete(placeholderFilePath);
                }
            }
            catch (Exception ex)
            {
                // Cleanup failures are only logged, so they never replace the returned stream or
                // an exception already in flight.
                _logger.LogWarning(ex, "Failed to delete temp file: {FilePath}", tempFilePath);
            }
        }
    }

    /// <summary>
    /// Write directly to file
    /// Reduces memory footprint by streaming to disk instead of MemoryStream
    /// </summary>
    private async Task WriteToFileAsync(
        IAsyncEnumerable<PatientExportData> patientStream,
        string filePath,
        CancellationToken cancellationToken)
    {
        using var workbook = new SXSSFWorkbook(RowsInMemory);
        ISheet? currentSheet = null;
        // Holds the next row to create on the current sheet. Row 0 is the header, and the index
        // advances only when a batch is written.
        int currentRowIndex = 0;
        int sheetIndex = 1;
        int totalRecords = 0;

        var recordBatch = new List<PatientExportData>(BatchWriteSize);

        var initialMemoryMB = GetMemoryUsageMB();
        double maxMemoryMB = initialMemoryMB;

        await foreach (var patient in patientStream.WithCancellation(cancellationToken))
        {
            // Create new sheet if needed
            if (currentSheet == null || currentRowIndex >= RecordsPerSheet)
            {
                // Because the row index moves only on batch writes, a sheet switch always happens
                // with an empty batch. With 50,000 and 500, the 100th batch leaves the index at
                // 50,001, and the next record opens a new sheet, so each sheet holds exactly
                // 50,000 data rows. If RecordsPerSheet were not a multiple of BatchWriteSize, a
                // sheet would run on to the next batch boundary.
                currentSheet = CreateNewSheet(workbook, sheetIndex++);
                currentRowIndex = 1;
            }

            recordBatch.Add(patient);

            // Write batch to Excel
            if (recordBatch.Count >= BatchWriteSize)
            {
                WriteBatchToSheet(currentSheet, recordBatch, ref currentRowIndex);
                recordBatch.Clear();

                // Counts in steps of 500, so the 1,000 check below fires on every second batch.
                totalRecords += BatchWriteSize;

                if (totalRecords % GcFrequency == 0)
                {
                    GC.Collect(1, GCCollectionMode.Optimized);
                    var currentMemory = GetMemoryUsageMB();
                    if (currentMemory > maxMemoryMB)
                        maxMemoryMB = currentMemory;
                }
            }

            // Checked after each record as well as through WithCancellation. A partly written file
            // is still deleted by the caller's finally.
            cancellationToken.ThrowIfCancellationRequested();
        }

        // Write remaining records
        if (recordBatch.Count > 0)
        {
            if (currentSheet == null)
            {
                currentSheet = CreateNewSheet(workbook, sheetIndex);
            }

            WriteBatchToSheet(currentSheet, recordBatch, ref currentRowIndex);
            // The tail batch holds fewer than 500 records. For example, 1,234 records give two
            // full batches plus 234 here.
            totalRecords += recordBatch.Count;
            recordBatch.Clear();
        }

        // An export with no rows still gets its sheet with the header row
        currentSheet ??= CreateNewSheet(workbook, sheetIndex);

        // Write to file instead of stream
        using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
        {
            workbook.Write(fileStream, false); // Don't leave open
        }
        // Releases the workbook before the forced collection below; the using declaration also
        // disposes it at method exit.
        workbook.Dispose();

        // Aggressive GC after file write
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, true);
        GC.WaitForPendingFinalizers();
    }

    private ISheet CreateNewSheet(SXSSFWorkbook workbook, int sheetIndex)
    {
        // Sheets are named Patients, Patients_2, Patients_3 and so on.
        var sheetName = sheetIndex == 1 ? "Patients" : $"Patients_{sheetIndex}";
        var sheet = workbook.CreateSheet(sheetName);

        // Create header row
        var headerRow = sheet.CreateRow(0);
        CreateHeaderCells(headerRow);

        return sheet;
    }

    private void CreateHeaderCells(IRow headerRow)
    {
        // Order must match the column order in WritePatientRow; both have 11 columns.
        var headers = new[]
        {
            _localizer["Code"],
            _localizer["PlatformUniqueId"],
            _localizer["FirstName"],
            _localizer["LastName"],
            _localizer["Gender"],
            _localizer["DateOfBirth"],
            _localizer["IsVip"],
            _localizer["PhoneNumber"],
            _localizer["Nationality"],
            _localizer["IdentityType"],
            _localizer["IdentityValue"],
        };

        for (int i = 0; i < headers.Length; i++)
        {
            var cell = headerRow.CreateCell(i);
            cell.SetCellValue(headers[i]);
        }
    }

    /// <summary>
    /// Write multiple patient rows in one batch - major performance win
    /// </summary>
    private void WriteBatchToSheet(ISheet sheet, List<PatientExportData> batch, ref int currentRowIndex)
    {
        foreach (var patient in batch)
        {
            var row = sheet.CreateRow(currentRowIndex++);
            WritePatientRow(row, patient);
        }
    }

    private void WritePatientRow(IRow row, PatientExportData patient)
    {
        int col = 0;

        SetCellValue(row, col++, patient.Code);
        SetCellValue(row, col++, patient.PlatformUniqueId);
        SetCellValue(row, col++, patient.FirstName);
        SetCellValue(row, col++, patient.LastName);
        SetCellValue(row, col++, patient.Gender.ToString());
        // Written as text rather than an Excel date, e.g. 1990-03-07.
        SetCellValue(row, col++, patient.DateOfBirth.ToString("yyyy-MM-dd"));
        SetCellValue(row, col++, patient.IsVip.ToString());
        SetCellValue(row, col++, patient.PhoneNumber);
        SetCellValue(row, col++, patient.Nationality);
        SetCellValue(row, col++, patient.IdentityType);
        SetCellValue(row, col++, patient.IdentityValue);
    }

    private void SetCellValue(IRow row, int columnIndex, string? value)
    {
        var cell = row.CreateCell(columnIndex);
        // null becomes an empty string, so every column gets a cell.
        cell.SetCellValue(value ?? string.Empty);
    }

    private double GetMemoryUsageMB()
    {
        var process = System.Diagnostics.Process.GetCurrentProcess();
        // Converts bytes to MiB; for example, 524,288,000 bytes gives 500.
        return process.WorkingSet64 / 1024.0 / 1024.0;
    }
}
