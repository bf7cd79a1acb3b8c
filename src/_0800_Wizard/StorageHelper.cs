/*
 * Stores the app's settings, list of other apps, latest stats response, recent calls, user details
 * and list of usernames as XML files in the application's isolated storage, each under its own
 * fixed file name. Loads open a file with FileMode.Open and deserialize it with XmlSerializer.
 * Saves open it with FileMode.Create, so each save replaces the whole file. The file work sits in
 * try blocks with empty or defaulting catches, so a missing or unreadable file yields a default
 * value and a failed write is silent. AddOrUpdateCall and DeleteCall load the full call list,
 * change it, and pass it to SaveCalls, which sorts and renumbers it before writing.
 */
namespace _0800_Wizard
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Linq;
    using System.Xml.Serialization;

    using _0800_Wizard.Models;
    using _0800_Wizard.ResponseParsers;

    /// <summary>
    /// The storage helper.
    /// </summary>
    public class StorageHelper
    {
        /// <summary>
        /// The apps list file name.
        /// </summary>
        private const string AppsListFileName = "appslist.xml";

        /// <summary>
        /// The calls file name.
        /// </summary>
        private const string CallsFileName = "recentcalls.xml";

        /// <summary>
        /// The settings file name.
        /// </summary>
        private const string SettingsFileName = "settings.xml";

        /// <summary>
        /// The stats response file name.
        /// </summary>
        private const string StatsResponseFileName = "statsresponse.xml";

        /// <summary>
        /// The user file name.
        /// </summary>
        private const string UserFileName = "userdetails.xml";

        /// <summary>
        /// The users list file name.
        /// </summary>
        private const string UsersListFileName = "usernames.xml";

        /// <summary>
        /// The instance.
        /// </summary>
        private static StorageHelper instance;

        /// <summary>
        /// Prevents a default instance of the <see cref="StorageHelper"/> class from being created.
        /// </summary>
        protected StorageHelper()
        {
        }

        /// <summary>
        /// Gets the get instance.
        /// </summary>
        /// <returns>
        /// The <see cref="StorageHelper"/>.
        /// </returns>
        public static StorageHelper GetInstance()
        {
            // The instance is created on the first call and reused after that. The constructor is
            // protected, so code outside the class hierarchy must come through here.
            if (instance == null)
            {
                instance = new StorageHelper();
            }

            return instance;
        }

        /// <summary>
        /// Stores the chosen application settings.
        /// </summary>
        /// <param name="settings">The settings.</param>
        public void SaveApplicationSettings(ApplicationSettings settings)
        {
            // A serializer is built on every call, and WriteXML does the file work. Any write
            // failure is swallowed there, so the caller gets no signal.
            var xs = new XmlSerializer(typeof(ApplicationSettings));
            this.WriteXML(SettingsFileName, xs, settings);                 
        }

        /// <summary>
        /// Loads the user's saved application settings.
        /// </summary>
        /// <returns>
        /// The <see cref="ApplicationSettings"/>.
        /// </returns>
        public ApplicationSettings LoadApplicationSettings()
        {
            // This default object is returned whenever the file is absent or cannot be
            // deserialized, because the catch leaves it untouched.
            var settings = new ApplicationSettings();

            TextReader textReader = null;

            try
            {
                IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                // FileMode.Open throws when settings have never been saved. That exception lands
                // in the empty catch rather than reaching the caller.
                IsolatedStorageFileStream fileStream = isolatedStorage.OpenFile(SettingsFileName, FileMode.Open);

                textReader = new StreamReader(fileStream);
                var serializer = new XmlSerializer(typeof(ApplicationSettings));
                settings = (ApplicationSettings)serializer.Deserialize(textReader);

                // Closing the reader also closes the isolated storage stream it wraps. The finally
                // block disposes the reader again, so the file is released even if deserializing
                // throws.
                textReader.Close();
            }
            catch
            {
            }
            finally
            {
                if (textReader != null)
                {
                    textReader.Dispose();
                }
            }      

            return settings;
        }

        /// <summary>
        /// Save the list of other apps available
        /// </summary>
        /// <param name="apps">The apps.</param>
        public void SaveOtherApps(List<WizardApp> apps)
        {
            var xs = new XmlSerializer(typeof(List<WizardApp>));
            this.WriteXML(AppsListFileName, xs, apps); 
        }

        /// <summary>
        /// Load the saved list of other apps available
        /// </summary>
        /// <returns>
        /// The <see cref="List"/>.
        /// </returns>
        public List<WizardApp> LoadOtherApps()
        {
            // Deserialized items are added into this fresh list, so a failed read returns an empty
            // list rather than null.
            var otherApps = new List<WizardApp>();

            TextReader textReader = null;

            try
            {
                IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                IsolatedStorageFileStream fileStream = isolatedStorage.OpenFile(AppsListFileName, FileMode.Open);

                textReader = new StreamReader(fileStream);
                var serializer = new XmlSerializer(typeof(List<WizardApp>));
                // If the deserializer returns null, AddRange throws, the catch swallows it, and
                // the method still returns the empty list.
                otherApps.AddRange((List<WizardApp>)serializer.Deserialize(textReader));

                textReader.Close();
            }
            catch
            {
            }
            finally
            {
                if (textReader != null)
                {
                    textReader.Dispose();
                }
            }     

            return otherApps;
        }

        /// <summary>
        /// Saves the latest stats response.
        /// </summary>
        /// <param name="response">The response.</param>
        public void SaveStatsResponse(StatsGetResponse response)
        {
            // The stats response is written inline with the same pattern as WriteXML.
            // FileMode.Create truncates any earlier file, so only the latest response is kept.
            TextWriter textWriter = null;

            try
            {
                var isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                var fileStream = isolatedStorage.OpenFile(StatsResponseFileName, FileMode.Create);

                textWriter = new StreamWriter(fileStream);
                var serializer = new XmlSerializer(typeof(StatsGetResponse));
                serializer.Serialize(textWriter, response);

                textWriter.Close();
            }
            catch
            {
            }
            finally
            {
                if (textWriter != null)
                {
                    textWriter.Dispose();
                }
            }            
        }

        /// <summary>
        /// Gets the latest stats response.
        /// </summary>
        /// <returns>
        /// The <see cref="StatsGetResponse"/>.
        /// </returns>
        public StatsGetResponse LoadStatsResponse()
        {
            // Unlike the list loaders, this returns null when nothing is stored or the file cannot
            // be read, so callers must check for null.
            StatsGetResponse statsResponse = null;
            TextReader textReader = null;

            try
            {
                IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                IsolatedStorageFileStream fileStream = isolatedStorage.OpenFile(StatsResponseFileName, FileMode.Open);

                textReader = new StreamReader(fileStream);
                var serializer = new XmlSerializer(typeof(StatsGetResponse));
                statsResponse = (StatsGetResponse)serializer.Deserialize(textReader);

                textReader.Close();
            }
            catch
            {
            }
            finally
            {
                if (textReader != null)
                {
                    textReader.Dispose();
                }
            }

            return statsResponse;
        }

        /// <summary>
        /// Loads all recently made calls (for all users).
        /// </summary>
        /// <returns>
        /// The <see cref="List"/>.
        /// </returns>
        public List<Call> LoadCalls()
        {
            var calls = new List<Call>();

            TextReader textReader = null;

            try
            {
                IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                IsolatedStorageFileStream fileStream = isolatedStorage.OpenFile(CallsFileName, FileMode.Open);

                textReader = new StreamReader(fileStream);
                var serializer = new XmlSerializer(typeof(List<Call>));
                calls.AddRange((List<Call>)serializer.Deserialize(textReader));

                textReader.Close();
            }
            catch
            {
            }
            finally
            {
                if (textReader != null)
                {
                    textReader.Dispose();
                }
            }            

            return calls;
        }

        /// <summary>
        /// Loads all recently made calls for the specified userId.
        /// </summary>
        /// <param name="userId">The user id.</param>
        /// <returns>
        /// The <see cref="List"/>.
        /// </returns>
        public List<Call> LoadCallsForUser(string userId)
        {
            var allCalls = this.LoadCalls();
            // Keeps calls whose ForUserId equals userId or is "0", so calls tagged "0" appear for
            // every user. For example, with userId "5", calls tagged "5" and "0" are returned and
            // those tagged "7" are dropped.
            var forCurrentUser = allCalls.Where(c => c.ForUserId == userId || c.ForUserId == "0").ToList();

            return forCurrentUser;
        }

        /// <summary>
        /// Saves the calls.
        /// </summary>
        /// <param name="calls">The calls.</param>
        public void SaveCalls(List<Call> calls)
        {
            // Set the index
            calls.Sort();
            // The list has just been sorted in place by Call's own ordering. Each call's CallIndex
            // is then reset to its position, 0 to n-1, so indices match the saved order. For
            // example, after one of three calls is deleted, the remaining two become 0 and 1. This
            // changes the caller's list and its items.
            for (var i = 0; i < calls.Count; i++)
            {
                calls[i].CallIndex = (uint)i;
            }

            TextWriter textWriter = null;

            try
            {
                IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                // FileMode.Create overwrites the previous file, so the saved file holds exactly
                // the list passed in.
                IsolatedStorageFileStream fileStream = isolatedStorage.OpenFile(CallsFileName, FileMode.Create);

                textWriter = new StreamWriter(fileStream);

                var serializer = new XmlSerializer(typeof(List<Call>));
                serializer.Serialize(textWriter, calls);

                textWriter.Close();
            }
            catch
            {                               
            }
            finally
            {
                if (textWriter != null)
                {
                    textWriter.Dispose();
                }
            }
        }
        
        /// <summary>
        /// Delete a call from the list.
        /// </summary>
        /// <param name="index">The index.</param>
        public void DeleteCall(int index)
        {
            // The index refers to a position in the list as loaded, which is the order SaveCalls
            // last wrote. That order matches each call's CallIndex.
            var calls = this.LoadCalls();

            // Only an index below the count is removed. An index at or past the end leaves the
            // stored file unchanged.
            if (calls.Count > index)
            {
                calls.RemoveAt(index);
                // Saving renumbers the remaining calls, so every call after the removed one has
                // its CallIndex shifted down by one.
                this.SaveCalls(calls);
            }
        }        

        /// <summary>
        /// Adds the specified call if it isn't in the saved list. Otherwise, updates it.
        /// </summary>
        /// <param name="incomingCall">The incoming call.</param>
        public void AddOrUpdateCall(Call incomingCall)
        {
            var calls = this.LoadCalls();
            bool updated = false;

            // A stored call matches when both DialledNumber and ForUserId are equal. Only the
            // first match is handled: the stored entry's UpdateCall is invoked, and no fields are
            // copied from incomingCall.
            for (int i = 0; i < calls.Count; i++)
            {
                // Update an oudated cost if found
                if (calls[i].DialledNumber == incomingCall.DialledNumber && calls[i].ForUserId == incomingCall.ForUserId)
                {
                    calls[i].UpdateCall();
                    updated = true;
                    break;
                }
            }

            // Add the item if not found
            if (updated == false)
            {
                // A new call is appended here. SaveCalls then sorts the list, so its final
                // position follows Call's ordering rather than insertion order.
                calls.Add(incomingCall);
            }

            // The list is saved in both branches, so the CallIndex values are rewritten after
            // every add or update.
            this.SaveCalls(calls);
        }

        /// <summary>
        /// Gets the user.
        /// </summary>
        /// <returns>The <see cref="User"/>.</returns>
        public User LoadUser()
        {
            TextReader textReader = null;
            User user;

            try
            {
                IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                IsolatedStorageFileStream fileStream = isolatedStorage.OpenFile(UserFileName, FileMode.Open);

                textReader = new StreamReader(fileStream);
                var serializer = new XmlSerializer(typeof(User));
                user = (User)serializer.Deserialize(textReader);

                textReader.Close();
            }
            catch
            {
                // Any failure to open or deserialize the file gives a fresh User. Callers receive
                // a default object instead of an exception.
                user = new User();
            }
            finally
            {
                if (textReader != null)
                {
                    textReader.Dispose();
                }
            }

            return user;
        }

        /// <summary>
        /// Sets the user.
        /// </summary>
        /// <param name="user">The user.</param>
        public void SaveUser(User user)
        {
            // A null argument is replaced by an empty User, so the file is overwritten with a
            // default user rather than left as it was.
            if (user == null)
            {
                user = new User();
            }

            TextWriter textWriter = null;

            try
            {
                var isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                var fileStream = isolatedStorage.OpenFile(UserFileName, FileMode.Create);

                textWriter = new StreamWriter(fileStream);
                var serializer = new XmlSerializer(typeof(User));
                serializer.Serialize(textWriter, user);

                textWriter.Close();
            }
            catch
            {
            }
            finally
            {
                if (textWriter != null)
                {
                    textWriter.Dispose();
                }
            }
        }

        /// <summary>
        /// Loads the usernames list.
        /// </summary>
        /// <returns>
        /// The list of usernames
        /// </returns>
        public List<string> LoadUsernamesList()
        {
            // The list starts empty and is only filled on a successful read, so a missing file
            // gives zero usernames.
            var usernames = new List<string>();

            TextReader textReader = null;

            try
            {
                IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                IsolatedStorageFileStream fileStream = isolatedStorage.OpenFile(UsersListFileName, FileMode.Open);

                textReader = new StreamReader(fileStream);
                var serializer = new XmlSerializer(typeof(List<string>));
                usernames.AddRange((List<string>)serializer.Deserialize(textReader));
                
                textReader.Close();
            }
            catch 
            {            
            }
            finally
            {
                if (textReader != null)
                {
                    textReader.Dispose();
                }
            }         

            return usernames;
        }

        /// <summary>
        /// Saves the usernames list.
        /// </summary>
        /// <param name="usernames">The usernames.</param>
        public void SaveUsernamesList(List<string> usernames)
        {
            TextWriter textWriter = null;

            try
            {
                IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                // FileMode.Create replaces the stored list entirely. Passing an empty list
                // therefore clears it.
                IsolatedStorageFileStream fileStream = isolatedStorage.OpenFile(UsersListFileName, FileMode.Create);

                textWriter = new StreamWriter(fileStream);
                var serializer = new XmlSerializer(typeof(List<string>));
                serializer.Serialize(textWriter, usernames);

                textWriter.Close();
            }
            catch
            {
            }
            finally
            {
                if (textWriter != null)
                {
                    textWriter.Dispose();
                }
            }
        }

        /// <summary>
        /// The write xml.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <param name="xs">The xs.</param>
        /// <param name="stuffToWrite">The stuff to write.</param>
        private void WriteXML(string fileName, XmlSerializer xs, object stuffToWrite)
        {
            // This helper is shared by SaveApplicationSettings and SaveOtherApps. The caller must
            // supply a serializer built for the runtime type of stuffToWrite, or Serialize throws
            // and the catch hides the failure.
            TextWriter textWriter = null;

            try
            {
                var isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication();
                var fileStream = isolatedStorage.OpenFile(fileName, FileMode.Create);

                textWriter = new StreamWriter(fileStream);
                xs.Serialize(textWriter, stuffToWrite);

                // Close flushes the writer's buffered text to the file. The Dispose in finally
                // releases the stream when serialization fails before this point.
                textWriter.Close();
            }
            catch
            {
            }
            finally
            {
                if (textWriter != null)
                {
                    textWriter.Dispose();
                }
            }            
        }
    }
}
