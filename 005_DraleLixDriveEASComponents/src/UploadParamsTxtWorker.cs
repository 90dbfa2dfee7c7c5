/*
 * Reads every editable parameter the drive personality lists, keeps the ones the upload filters
 * allow, and writes them with drive identity data to a parameters text file, and optionally to an
 * FoE XML file. DoWork stores the model and runs UploadParamsFromDrive, which first counts the
 * expected reads with CalcNumberOfParams so progress has a fixed scale. It then sends one read
 * command per plain parameter, structure-array member and simple-array index. Each reply becomes a
 * 'name=value' line in model.Parameters, and refusals go to model.FailedParameters through
 * SendCommand. All helpers share the model field set by DoWork.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using DraleLix.Drive.EASComponents.Personality;
using DraleLix.Drive.EASComponents.Properties;

namespace DraleLix.Drive.EASComponents
{
    internal class UploadParamsTxtWorker : Worker
    {
        /// <summary>
        /// Set by DoWork before anything else runs; every property and helper below reaches the
        /// model through it.
        /// </summary>
        private ParametersUploadDownloadModel model;

        protected override void DoWork(IUploadDownloadModel uploadDownloadModel)
        {
            model = uploadDownloadModel as ParametersUploadDownloadModel;
            UploadParamsFromDrive();
        }

        /// <summary>
        /// Counts successful reads for progress; it is kept on the model, so readers of the model
        /// see it too.
        /// </summary>
        private int parametersRead
        {
            get { return model.ParametersRead; }
            set { model.ParametersRead = value; }
        }
        /// <summary>
        /// Collects 'name=value' lines in upload order; created on the model on first use and later
        /// handed to the file writer.
        /// </summary>
        private List<string> responsesData
        {
            get
            {
                if (model.Parameters == null)
                {
                    model.Parameters = new List<string>();
                }
                return model.Parameters;
            }
        }
        /// <summary>
        /// Parameters the drive refused, filled by SendCommand; created lazily like responsesData.
        /// </summary>
        private List<ParameterError> FailedParameters
        {

            get
            {
                if (model.FailedParameters == null)
                {
                    model.FailedParameters = new List<ParameterError>();
                }
                return model.FailedParameters;
            }
        }

        /// <summary>
        /// In this function the actual Upload procedure occurs.
        /// </summary>
        private void UploadParamsFromDrive()
        {
            bool failed = false;
           

            model.OperationStatus = OPERATION_STATUS.STARTED;
            // Percent = -1 means N/A.
            model.Percent = -1;
            // The total is fixed before any command is sent, and IncreaseCounterAndReportProgress
            // divides by it.
            model.ParametersCount = CalcNumberOfParams(model.Settings as UploadTxtSettings);
            parametersRead = 0;

            model.OperationStatus = OPERATION_STATUS.PROGRESSED;

            string response;

            bool isConnectionFailure;

            IDriveErrorObject errorObject;

            // With LoadToRAM set, LD is sent first, and its failure ends the run before any
            // parameter is read.
            if ((model.Settings as UploadTxtSettings).LoadToRAM)
            {
                model.Description = "Load parameters to RAM before starting";
                if (!model.Communication.SendCommandAnalizeError("LD", out response, out errorObject, Timeout))
                {
                    failed = true;
                    model.ChangeDescriptionWithoutEvent("Failed loading parameters to RAM. Error = " + (errorObject as DriveErrorObject).GetRelevantDescription());
                    model.OperationStatus = OPERATION_STATUS.FAILED;
                    return;
                }
            }
            model.Description = "Uploading parameters";
            model.OperationStatus = OPERATION_STATUS.PROGRESSED;
            // Loops through the parameters and arrays found and upload them.
            foreach (IDriveParamsData parameterData in model.Communication.PersonalityModel.Parameters.Values)
            {
                // Cancellation only breaks out of the loops here; the check after the additional
                // parameters turns it into CANCELED and skips writing the file.
                if (model.cancelProcess)
                {
                    break;
                }

                // Check if the arg is an DriveParameterModel
                if (parameterData is DriveParameterModel)
                {
                    DriveParameterModel drvParm = parameterData as DriveParameterModel;
                    // Plain parameters need only Edit, while structure members also need View;
                    // filters are matched by the first two letters of the name.
                    if (drvParm.Edit && !IsParamFiltered(model.Settings as UploadTxtSettings, drvParm.Name))
                    {
                        // A connection failure returns at once because SendCommand has already set
                        // the status to FAILED. A refused parameter marks the run failed and,
                        // without StopOnError, is skipped and gets no line in the file.
                        if(!SendCommand(parameterData.Name, out response, out isConnectionFailure))
                        {
                            if (isConnectionFailure)
                            {
                                return;
                            }
                            failed = true;
                            if ((model.Settings as UploadTxtSettings).StopOnError)
                            {
                                model.OperationStatus = OPERATION_STATUS.FAILED;
                                return;
                            }
                            continue;
                        }
                        responsesData.Add(string.Format("{0}={1}", parameterData.Name, response));
                        IncreaseCounterAndReportProgress(model.ParametersCount);
                    }
                    continue;
                }

                // Check if the arg is an DriveStructureArray
                if (parameterData is DriveStructureArray)
                {
                    // A structure array without a member list adds nothing; each member is read
                    // and filtered under its own name.
                    if ((parameterData as DriveStructureArray).DriveParameters != null)
                    {
                        foreach (DriveParameterModel driveParameter in (parameterData as DriveStructureArray).DriveParameters)
                        {
                            if (model.cancelProcess)
                            {
                                break;
                            }
                            if (driveParameter.View && driveParameter.Edit && !IsParamFiltered(model.Settings as UploadTxtSettings, driveParameter.Name))
                            {
                                if(!SendCommand(driveParameter.Name, out response, out isConnectionFailure))
                                {
                                    if (isConnectionFailure)
                                    {
                                        return;
                                    }
                                    failed = true;
                                    if ((model.Settings as UploadTxtSettings).StopOnError)
                                    {
                                        model.OperationStatus = OPERATION_STATUS.FAILED;
                                        return;
                                    }
                                    continue;
                                }
                                responsesData.Add(string.Format("{0}={1}", driveParameter.Name, response));
                                IncreaseCounterAndReportProgress(model.ParametersCount);
                            }
                        }
                    }
                    continue;
                }


                // Check if the arg is an DriveSimpleArray
                if (parameterData is DriveSimpleArray)
                {
                    DriveSimpleArray driveSimpleArray = parameterData as DriveSimpleArray;
                    if (driveSimpleArray.View && driveSimpleArray.Edit)
                    {
                        // Simple-array indexes are read from 1 to Size - 1, so an array of Size 5
                        // yields reads of NAME[1] to NAME[4]; index 0 is never read.
                        for (int i = 1; i < (parameterData as DriveSimpleArray).Size; i++)
                        {
                            if (model.cancelProcess)
                            {
                                break;
                            }
                            // The index is passed separately, so IsParamFiltered compares i with
                            // the filter range without parsing the name.
                            if (!IsParamFiltered(model.Settings as UploadTxtSettings, driveSimpleArray.Name, i)) // In this case (i!=-1) the '[index]' need to be added.
                            {
                               if(!SendCommand(parameterData.Name + "[" + i + "]", out response, out isConnectionFailure))
                               {
                                   if (isConnectionFailure)
                                   {
                                       return;
                                   }
                                   failed = true;
                                   if ((model.Settings as UploadTxtSettings).StopOnError)
                                   {
                                       model.OperationStatus = OPERATION_STATUS.FAILED;
                                       return;
                                   }
                                   continue;
                               }
                               responsesData.Add(string.Format("{0}[{1}]={2}", parameterData.Name, i, response));
                               IncreaseCounterAndReportProgress(model.ParametersCount);
                            }
                        }
                    }
                    continue;
                }
            }

            // Adding the additional parameters from list for USB and TCP communication.
            if (model.Communication as DriveUSBCommunication != null || model.Communication as DriveIPCommunication != null)
            {
                // For USB or IP links, a fixed list of extra commands is read after the
                // personality parameters; each is stored under its command text and is also
                // counted in ParametersCount.
                foreach (string cmd in AdditionalParametersToUpload.USBAndUDPComParameters)
                {
                    if (model.cancelProcess)
                    {
                        break;
                    }
                    if(!SendCommand(cmd, out response, out isConnectionFailure))
                    {
                        if (isConnectionFailure)
                        {
                            return;
                        }
                        failed = true;
                        if ((model.Settings as UploadTxtSettings).StopOnError)
                        {
                            model.OperationStatus = OPERATION_STATUS.FAILED;
                            return;
                        }
                        continue;
                    }
                    responsesData.Add(string.Format("{0}={1}", cmd, response));
                    IncreaseCounterAndReportProgress(model.ParametersCount);
                }
            }

            // Cancellation at any point in the loops above lands here, so no file is written and
            // the status ends as CANCELED.
            if (model.cancelProcess)
            {
                model.OperationStatus = OPERATION_STATUS.CANCELED;

                return;
            }


            // Without a StorePath, the values stay only in model.Parameters and no file is
            // written.
            if (model.StorePath != null)
            {
                model.Percent = -1;
                model.Description = "Saving file";
               // After finishing receiving all the necessary data from the Drive, write the parameters file.
                List<string> sortedResponses = new List<string>(responsesData);

                // The list is first copied so responsesData keeps upload order. For hardware other
                // than SimplIQ, each special parameter with a nonzero value is rewritten to 0 in
                // place, and its real value is appended at the end, with 'EI' just before it for
                // RM. So 'RM=2' becomes 'RM=0' at its old position plus 'EI' and 'RM=2' at the
                // end, and a download of the file sets 0 first and the real value only after all
                // earlier lines.
                if (model.Communication.ProductInfo.HardwareType != DriveHardwareType.SimplIQ)
                {
                    foreach (string param in AdditionalParametersToUpload.SpecialParameters)
                    {
                        // FindIndex returns only the first entry whose text starts with the name.
                        int index = sortedResponses.FindIndex(x => x.StartsWith(param));
                        if (index != -1)
                        {
                            string[] splittedCmd = sortedResponses[index].Split(new char[] { '=' });
                            // A value of 0 needs no reordering, and an entry without '=' is left
                            // as it is.
                            if (splittedCmd.Count() >= 2 && splittedCmd[1].Trim() != "0")
                            {
                                sortedResponses[index] = string.Format("{0}={1}", splittedCmd[0], "0");
                                if (param == "RM")
                                {
                                    sortedResponses.Add("EI");
                                }
                                sortedResponses.Add(string.Format("{0}={1}", splittedCmd[0], splittedCmd[1]));
                            }
                        }
                    }
                }
                
               

                // Version, serial number, PAL version and CRC are each queried from the drive
                // here, after the parameter loop, and written into the file with the adjusted
                // list.
                ParametersTxtWriter writer = new ParametersTxtWriter(model.StorePath, sortedResponses, GetVersion(), GetSerialNumber(), GetPalVersion(), GetCRC());

                writer.WriteParametersFile();
                if ((model.Settings as UploadTxtSettings).CreateFoEXml)
                {
                    // The FoE file gets the original responsesData, so it has neither the zeroed
                    // entries nor the appended lines.
                    writer.SetResponsesData(responsesData);
                    writer.WriteFoEParametersFile();

                }
            }

            model.Percent = 100;
           
            // Runs where some parameters were refused still end as FINISHED; only the description
            // tells them apart.
            if (failed)
            {
                model.Description = "Finished with errors";
            }
            else
            {
                model.Description = LibraryErrorDescriptions.Succeed;
            }

            model.OperationStatus = OPERATION_STATUS.FINISHED;
        }

        /// <summary>
        /// Gets the number of parameters that should be uploaded. Calculates only the number of parameters and not the time. 
        /// This number is after the filtering.
        /// A flag on the parameters is checked. THis flag specifies if a parameter is shown to the user or not(even if the device and personality allow and edit the parameter).
        /// If USB or IP communication is used, accounts for the additional parameters.
        /// </summary>
        private int CalcNumberOfParams(UploadTxtSettings settings)
        {
            // Mirrors the checks of the upload loops: Edit for plain parameters, View and Edit for
            // structure members, and View and Edit on a simple array before its indexes count.
            int numberOfParams = 0;
            foreach (IDriveParamsData parameterData in model.Communication.PersonalityModel.Parameters.Values)
            {
                // Check if the arg is an DriveParameterModel
                if (parameterData is DriveParameterModel)
                {
                    DriveParameterModel drvParm = parameterData as DriveParameterModel;
                    if (drvParm.Edit && !IsParamFiltered(settings, drvParm.Name))
                    {
                        numberOfParams++;
                    }
                    continue;
                }

                // Check if the arg is an DriveStructureArray
                if (parameterData is DriveStructureArray)
                {
                    if ((parameterData as DriveStructureArray).DriveParameters == null)
                        continue;
                    foreach (DriveParameterModel driveParameter in (parameterData as DriveStructureArray).DriveParameters)
                    {
                        if (driveParameter.Edit && driveParameter.View && !IsParamFiltered(model.Settings as UploadTxtSettings, driveParameter.Name))
                        {
                            numberOfParams++;
                        }
                    }
                    continue;
                }

                // Check if the arg is an DriveSimpleArray
                if (parameterData is DriveSimpleArray)
                {
                    DriveSimpleArray driveSimpleArray = parameterData as DriveSimpleArray;
                    if (driveSimpleArray.View && driveSimpleArray.Edit)
                    {
                        if (settings.Filters != null)
                        {
                            // A matching filter is found by upper-casing the filter name and
                            // comparing it with the full array name.
                            var filter = settings.Filters.Where(x => x.Name.ToUpper() == driveSimpleArray.Name).FirstOrDefault();
                            if (filter == null)
                            {
                                // Size - 1 matches the upload loop, which reads indexes 1 to Size
                                // - 1.
                                numberOfParams += (parameterData as DriveSimpleArray).Size - 1; // No filters for this array. We will upload all of it.
                            }
                            else
                            {
                                // A continue inside this switch moves the outer foreach on to the
                                // next parameter.
                                switch (filter.FilterType)
                                {
                                    case ArrayFilterType.DoNotUpload: // Do not upload anything for this array.
                                        continue;
                                    case ArrayFilterType.FullUpload:
                                        numberOfParams += (parameterData as DriveSimpleArray).Size - 1; // Upload all of the array.
                                        continue;
                                    case ArrayFilterType.PartialUpload:
                                    case ArrayFilterType.UploadIndexesAbove:
                                        int fromIndex = filter.FromIndex;
                                        // ToIndex is inclusive, so a filter from 2 to 5 counts 4
                                        // items; when past the end, the range is clipped at the
                                        // last index, Size - 1.
                                        int toIndex = filter.ToIndex + 1;
                                        if (toIndex > driveSimpleArray.Size)
                                        {
                                            toIndex = driveSimpleArray.Size;
                                        }
                                        // An empty or inverted range adds nothing. With Size 10,
                                        // an UploadIndexesAbove filter built from 3 has FromIndex
                                        // 4 and ToIndex int.MaxValue - 1, so toIndex clips to 10
                                        // and the count is 10 - 4 = 6.
                                        if (fromIndex >= toIndex)
                                        {
                                            continue;
                                        }
                                        numberOfParams += (toIndex - fromIndex);
                                        continue;
                                }
                            }
                        }
                        else
                        {
                            numberOfParams += (parameterData as DriveSimpleArray).Size - 1;
                        }
                    }
                    continue;
                }
            }

            // Accounts for the extra commands read for USB and IP links.
            if (model.Communication as DriveUSBCommunication != null || model.Communication as DriveIPCommunication != null)
            {
                numberOfParams += AdditionalParametersToUpload.USBAndUDPComParameters.Count;
            }

            return numberOfParams;
        }

        /// <summary>
        /// Increases the counter 
        /// </summary>
        private void IncreaseCounterAndReportProgress(int numberOfParams)
        {
            // Percent changes only on every tenth read: with 200 expected reads, the 30th sets 30
            // / 200 * 100 = 15.
            parametersRead++;
            if (parametersRead % 10 == 0)
            {
                model.Percent = (int)((double)parametersRead / (double)numberOfParams * 100);
            }
           
        }

        /// <summary>
        /// Checking if the param is filtered out or not, considering the device type.
        /// </summary>
        private bool IsParamFiltered(UploadTxtSettings settings, string param, int index = -1)
        {
            // With no filter list, nothing is filtered.
            if (settings.Filters == null)
            {
                return false;
            }
            // COMMON CASE: If we're told to upload the entire array, we don't need to do anything.
            // Need to find the specification in the list.
            if (param.Count() < 2)
            {
                return false;
            } 
            // The filter is chosen by the first two characters of the name, ignoring case, so one
            // filter covers every name that starts with them; names shorter than two characters
            // are never filtered.
            string paramName = param.Substring(0, 2);
            ParametersFilter filter = settings.Filters
                .Where(f => (f.Name.ToLower() == paramName.ToLower())).FirstOrDefault();

            // When no filter matches, or the filter type is none of the three handled here, the
            // parameter stays in.
            if (filter != null)
            {
                // For the common case - no need for string manipulation.
                if (filter.FilterType == ArrayFilterType.FullUpload)
                {
                    return false;
                }

                if (filter.FilterType == ArrayFilterType.DoNotUpload)
                {
                    return true;
                }

                // PARTIAL UPLOAD CASE (UploadIndexesAbove keeps FromIndex..ToIndex the same way)
                if (filter.FilterType == ArrayFilterType.PartialUpload || filter.FilterType == ArrayFilterType.UploadIndexesAbove)
                {
                    // Check if the index string was sent. 
                    int indexParam;
                    // Without an explicit index, the index is parsed from the first '[' and ']' in
                    // the name, so 'NAME[7]' gives 7; a missing, reversed or non-numeric bracket
                    // pair leaves the parameter in.
                    if (index == -1)
                    {
                        int obIndex = param.IndexOf('[');
                        int cbIndex = param.IndexOf(']');
                        if (obIndex < 0 || cbIndex < 0 || obIndex >= cbIndex)
                        {
                            return false;
                        }
                        string indexStr = param.Substring(obIndex + 1, cbIndex - (obIndex + 1));
                        if (!int.TryParse(indexStr, out indexParam))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        indexParam = index;
                    }

                    // Both bounds are inclusive: with FromIndex 2 and ToIndex 5, indexes 1 and 6
                    // are filtered out and 2 to 5 are kept.
                    if (indexParam < filter.FromIndex || indexParam > filter.ToIndex)
                    {
                        return true;
                    }
                }

            }

            return false;
        }

        /// <summary>
        /// Sends one read command. A nonzero LibraryErrorCode is a connection failure: the status
        /// becomes FAILED and IsConnectionError tells the caller to stop. Otherwise the drive
        /// refused the command, which is logged in FailedParameters and the description, and the
        /// caller decides whether to go on.
        /// </summary>
        private bool SendCommand(string parameter, out string response, out bool IsConnectionError)
        {
            IDriveErrorObject errorObject;
            if (!model.Communication.SendCommandAnalizeError(parameter, out response, out errorObject , Timeout))
            {
                if (errorObject.LibraryErrorCode != 0)
                {
                    model.ChangeDescriptionWithoutEvent("Connection errors");
                    model.OperationStatus = OPERATION_STATUS.FAILED;
                    IsConnectionError = true;
                }
                else
                {
                    FailedParameters.Add(new ParameterError(parameter, errorObject.ErrorCode, (errorObject as DriveErrorObject).GetRelevantDescription()));
                    // Uses the Description setter, while the connection branch uses
                    // ChangeDescriptionWithoutEvent.
                    model.Description = string.Format("Parameter: {0}, Failed with the error:{1}", parameter, (errorObject as DriveErrorObject).GetRelevantDescription());
                    IsConnectionError = false;
                }
                return false;
            }
            IsConnectionError = false;
            return true;
        }

        // If a valid response form the GetCRC isn't receive, then return 0.
        private int GetCRC()
        {
            // SimplIQ hardware gets 0 without a query; otherwise the OV[52] reply must parse as an
            // int, and any failure also gives 0.
            if (model.Communication.ProductInfo.HardwareType == DriveHardwareType.SimplIQ)
            {
                return 0;
            }
            IDriveErrorObject errorObject;
            string response;
            if (!model.Communication.SendCommandAnalizeError("OV[52]", out response, out errorObject, Timeout))
            {
                return 0;
            }
            int chksum;
            if (int.TryParse(response, out chksum))
                return chksum;
            else
                return 0;
        }

        // Getting the FW version
        private string GetVersion()
        {
            IDriveErrorObject errorObject;
            string response;
            // If VR fails, the hardware type name is written in place of the version.
            if (!model.Communication.SendCommandAnalizeError("VR", out response, out errorObject, Timeout))
            {
                if (model.Communication.ProductInfo.HardwareType == DriveHardwareType.Gold)
                    return "Gold";
                else if (model.Communication.ProductInfo.HardwareType == DriveHardwareType.SimplIQ)
                    return "SimplIQ";
                else if (model.Communication.ProductInfo.HardwareType == DriveHardwareType.Titan)
                    return "Titan";
                else
                    return "Unknown";
            }
            return response;

        }

        private string GetPalVersion()
        {
            // SimplIQ gets an empty string. Links other than CAN try AA[29] first with VP as the
            // fallback, while CAN links ask VP only, and every failure gives an empty string.
            if (model.Communication.ProductInfo.HardwareType == DriveHardwareType.SimplIQ)
                return string.Empty;
            IDriveErrorObject errorObject;
            string response;

            if (model.Communication as DriveCANCommunication == null) // Checking if the communication is CAN. If it is, there's no reason to try and ask for the second response to retrieve the VPID.
            {
                if (!model.Communication.SendCommandAnalizeError("AA[29]", out response, out errorObject, Timeout))
                {
                    if (!model.Communication.SendCommandAnalizeError("VP", out response, out errorObject, Timeout))
                    {
                        return string.Empty;
                    }
                }
            }
            else
            {
                if (!model.Communication.SendCommandAnalizeError("VP", out response, out errorObject, Timeout))
                {
                    return string.Empty;
                }
            }
            return response;
        }

        private string GetSerialNumber()
        {
            IDriveErrorObject errorObject;
            string response;
            // A failed SN[4] read yields '0'.
            if (!model.Communication.SendCommandAnalizeError("SN[4]", out response, out errorObject, Timeout))
            {
                return "0";
            }
            return response;
        }
        /// <summary>
        /// Readonly instance field, set before any method runs even though it is declared last; it
        /// is the timeout for every command this worker sends.
        /// </summary>
        private readonly int Timeout = 2000;
    }
}
