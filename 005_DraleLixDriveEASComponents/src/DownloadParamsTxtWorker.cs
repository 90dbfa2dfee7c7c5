/*
 * Writes a text file of drive commands to the connected drive one line at a time, and reports
 * progress and failures through the shared ParametersUploadDownloadModel. DoWork opens the file
 * with ParametersTxtReader and skips lines that are communication settings or lie outside the
 * drive personality, as the DownloadTxtSettings ask. It sends each remaining line and records the
 * outcome in model.Parameters or model.FailedParameters. A communication-library error ends the
 * run at once, while an error the drive reports on a single line ends it only when StopOnError is
 * set. After the lines, the worker can send SV and LD, then marks the run finished.
 */
using System;
using System.Collections.Generic;
using DraleLix.Drive.EASComponents.UploadsAndDownloads;
using DraleLix.Drive.EASComponents.Personality;
using DraleLix.Drive.EASComponents.Properties;

namespace DraleLix.Drive.EASComponents
{
    internal class DownloadParamsTxtWorker : Worker
    {
        /// <summary>
        /// Timeout passed to every per-line send; the two flash commands pass the same value as a
        /// literal.
        /// </summary>
        private readonly int TIME_OUT = 2000;
        /// <summary>
        /// Set at the start of DoWork; the two list properties below read and fill it, so they must
        /// not be used before DoWork runs.
        /// </summary>
        private ParametersUploadDownloadModel model;

        /// <summary>
        /// Lines the drive accepted; created on the model on first use, so the model exposes the
        /// same list the worker fills.
        /// </summary>
        private List<string> Parameters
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
        /// Lines the drive refused, each with its error code and description; created lazily like
        /// Parameters.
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

       

        protected override void DoWork(IUploadDownloadModel uploadDownloadModel)
        {

            // The incoming model must be a ParametersUploadDownloadModel, and the Settings it
            // carries are read as DownloadTxtSettings.
            model = uploadDownloadModel as ParametersUploadDownloadModel;

            model.ParametersRead = 0;
            bool failed = false;

            model.OperationStatus = OPERATION_STATUS.STARTED;

            DownloadTxtSettings settings = model.Settings as DownloadTxtSettings;
            ParametersTxtReader txtParams;
            // A file that cannot be opened or read ends the run as FAILED, with the exception
            // message as the description; nothing is sent to the drive.
            try
            {
                txtParams = new ParametersTxtReader(model.StorePath);
            }
            catch (Exception e)
            {
                failed = true;
                model.ChangeDescriptionWithoutEvent(e.Message);
                model.OperationStatus = OPERATION_STATUS.FAILED;
                return;
            }

            // The count covers every line in the file, including lines skipped later, so the
            // progress scale is fixed before sending starts; 2 percent marks the file as read.
            model.ParametersCount = txtParams.Parameters.Count;
            model.Percent = 2;

            int counter = 0;

            string response;

            IDriveErrorObject errorObject;

            string parsedResponse;

            foreach (string param in txtParams.Parameters)
            {
                counter++;
                // Cancellation is checked before each line and ends the run as CANCELED right
                // away, which skips the flash step and the final status.
                if (model.cancelProcess)
                {
                    model.OperationStatus = OPERATION_STATUS.CANCELED;

                    return;
                }
                // Lines starting with PP or AA, in any case, count as communication parameters;
                // they are sent only when RetainCommunicationParams is NoRetain.
                bool isCommParam = param.ToUpper().StartsWith("PP") || param.ToUpper().StartsWith("AA");
                if (settings.RetainCommunicationParams == DownloadComTxtParamsType.NoRetain || !isCommParam)
                {
                    bool inPersonality;
                    // When there is no personality model, or filtering is off, every line passes
                    // this check.
                    if (model.Communication.PersonalityModel != null && settings.FilterParametersByPersonality)
                    {
                        inPersonality = IsParameterInPersonality(model.Communication.PersonalityModel, param);
                    }
                    else
                    {
                        inPersonality = true;
                    }

                    if (inPersonality)
                    {
                        // A false result splits two ways. A nonzero LibraryErrorCode means the
                        // exchange itself failed, and it ends the run whatever StopOnError says. A
                        // zero code means the drive refused this line, which is logged and then
                        // either ends the run or moves on.
                        if (!model.Communication.SendCommandAnalizeError(param, out response, out errorObject, TIME_OUT))
                        {
                            if (errorObject.LibraryErrorCode != 0)
                            {
                                failed = true;
                                model.ChangeDescriptionWithoutEvent("Communication Failure");
                                model.OperationStatus = OPERATION_STATUS.FAILED;
                                return;
                            }
                            else
                            {
                                parsedResponse = (errorObject as DriveErrorObject).GetRelevantDescription();
                                FailedParameters.Add(new ParameterError(param, errorObject.ErrorCode, parsedResponse));
                                failed = true;
                                model.ChangeDescriptionWithoutEvent(string.Format("Parameter: {0}, Failed with the error: {1}", param, parsedResponse));
                                model.OperationStatus = OPERATION_STATUS.FAILED;
                                // Without StopOnError the loop continues, so the status reads
                                // FAILED while later lines are still sent; the final FINISHED
                                // replaces it.
                                if (settings.StopOnError)
                                {
                                    return;
                                }
                            }

                        }
                        else
                        {
                            Parameters.Add(param);
                        }

                        // Progress scales to 90, leaving the rest for the flash step and the final
                        // 100. With 45 of 100 lines done, 45 / 100 * 90 = 40.5 gives 40. Skipped
                        // lines still advance counter but don't update Percent.
                        model.Percent = (int)((double)counter / (double)txtParams.Parameters.Count * 90);
                    }
                }
            }

            // SV and LD are both sent even when SV fails; any failure here sets the status to
            // FAILED and makes the closing description 'Finished with errors'.
            if (settings.SaveToFlash)
            {
                model.Description = "Saving parameters to flash";
                if (!model.Communication.SendCommandAnalizeError("SV", out response, out errorObject, 2000))
                {
                    failed = true;
                    model.ChangeDescriptionWithoutEvent("Failed saving parameters to flash, Error = " + (errorObject as DriveErrorObject).GetRelevantDescription());
                    model.OperationStatus = OPERATION_STATUS.FAILED;
                }
                if (!model.Communication.SendCommandAnalizeError("LD", out response, out errorObject, 2000))
                {
                    failed = true;
                    model.ChangeDescriptionWithoutEvent("Failed loading parameters after save, Error = " + (errorObject as DriveErrorObject).GetRelevantDescription());
                    model.OperationStatus = OPERATION_STATUS.FAILED;
                }
            }
            // Status ends as FINISHED on every path that reaches this point, including runs with
            // refused lines; the failed flag only chooses the description.
            model.Percent = 100;
            model.ChangeDescriptionWithoutEvent(failed ? "Finished with errors" : LibraryErrorDescriptions.Succeed);

            model.OperationStatus = OPERATION_STATUS.FINISHED;
        }


        /// <summary>
        /// Splits the line on '[', ']' and '=' and looks up the first piece as the parameter name.
        /// A plain parameter must look like 'NAME=5', giving exactly two pieces. An array entry
        /// must carry an index below the array Size: 'ER[1]=3' gives 'ER', '1', '' and '3', and it
        /// passes when Size is above 1. Unknown names, unparsable indexes and other data kinds
        /// return false.
        /// </summary>
        private bool IsParameterInPersonality(DrivePersonalityModel personalityModel, string command)
        {
            string[] splittedCmd = command.Split(new char[] { '[', ']', '=' });
            if (splittedCmd.Length == 0)
            {
                return false;
            }
            if (!personalityModel.Parameters.ContainsKey(splittedCmd[0]))
            {
                return false;
            }

            IDriveParamsData paramData = personalityModel.Parameters[splittedCmd[0]];
            if (paramData is DriveParameterModel)
            {
                if (splittedCmd.Length != 2)
                {
                    return false;
                }
                return true;
            }
            if (paramData is DriveSimpleArray)
            {
                if (splittedCmd.Length < 3) // Command doesn't specify which value to download. For example "ER[1]" has index 1 for specification.
                {
                    return false;
                }
                int index;
                if (!int.TryParse(splittedCmd[1], out index))
                {
                    return false;
                }

                return (paramData as DriveSimpleArray).Size > index;
            }
            if (paramData is DriveStructureArray)
            {
                if (splittedCmd.Length < 3) // Command doesn't specify which value to download. For example "PA[1].PN5" has index 1 for specification.
                {
                    return false;
                }
                int index;
                if (!int.TryParse(splittedCmd[1], out index))
                {
                    return false;
                }

                return (paramData as DriveStructureArray).Size > index;
            }

            return false;
        }
    }
}
