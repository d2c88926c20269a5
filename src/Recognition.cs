/*
 * Matches the face in a base64-encoded image against every user in MainWindow.UserList and passes
 * the result to the callback given at construction. StartRecognition runs synchronously: it
 * detects faces, takes a template from the first face only, and DetectUser compares that template
 * with each stored one.
 */
using Luxand;
using System;
using System.Collections.Generic;

namespace ScreenLock
{
    class  Recognition
    {
        string base64 = string.Empty;
        MainWindow.RecognitionCallback Callback;

        // Result
        FRUser mResultDetectUser;
        

        public Recognition(string base64, MainWindow.RecognitionCallback recoCallback)
        {
            this.Callback = recoCallback;
            this.base64 = base64;

        }

        public void StartRecognition()
        {
            FSDK.CImage image = new FSDK.CImage(CommonFunc.Base64ToImage(base64));
            FSDK.TFacePosition[] faces = image.DetectMultipleFaces();



            FRUser result = null;
            // With no face, or a first face narrower than 100, the callback receives
            // mResultDetectUser, which this class never assigns.
            if (faces == null || faces.Length == 0)
            {
                GC.Collect();
                Callback(mResultDetectUser);
                return;
            }
            else if (faces[0].w < 100)
            {
                GC.Collect();
                Callback(mResultDetectUser);
                return;
            }
            else
            {
                for (int i = 0; i < faces.Length; i++)
                {
                    // Only detech 1 people
                    if (i > 0)
                        break;

                    Luxand.FSDK.TPoint[] facialFeatures;
                    Luxand.FSDK.DetectFacialFeaturesInRegion(image.ImageHandle, ref faces[i], out facialFeatures);

                    byte[] FaceTemplate;
                    Luxand.FSDK.GetFaceTemplateInRegion(image.ImageHandle, ref faces[i], out FaceTemplate);
                    result = DetectUser(FaceTemplate);
                }
            }

            GC.Collect();
            Callback(result);
        }
       
        #region Private method

        private FRUser DetectUser(byte[] FaceTemplate)
        {
            float similarity = 0;
            // A user counts only when its similarity is above 0.99, and the highest score wins.
            // Because the comparison is strict, the earlier entry is kept on a tie. For example,
            // scores of 0.995, 0.998 and 0.97 select the second user.
            float similarityThreshold = 0.99f;
            float similarityThresholdMax = 0;
            FRUser mUserSelect = null;
            foreach (KeyValuePair<string, FRUser> userlist in MainWindow.UserList)
            {
                // 同じ用人・別人の分け範囲は0～1
                byte[] userTemplate = userlist.Value.Templete;
                // similarity is overwritten on each call, so it always holds the score for the
                // current user only.
                Luxand.FSDK.MatchFaces(ref userTemplate, ref FaceTemplate, ref similarity);

                if (similarity > similarityThreshold && similarity > similarityThresholdMax)
                {
                    similarityThresholdMax = similarity;
                    mUserSelect = userlist.Value;

                }
            }

            return mUserSelect;
        }
        #endregion
    }
}
