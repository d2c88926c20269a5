/*
 * Lists the users in MainWindow.UserList with their photos, opens Adduser to register new users,
 * and deletes the selected user. A delete removes the entry, rewrites the template file from the
 * remaining users, and puts the entry back if writing fails. The list is rebuilt on load, after a
 * delete, and whenever Adduser raises UpdateUserlist_delegate. Both static events subscribed in
 * the constructor are released in Window_Closing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.IO;

namespace ScreenLock
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        private List<Userlist_Item> mUserlist_Item;
        /// <summary>
        /// Static, so the selection is shared across Settings instances. It is set by clicking a
        /// row and cleared after a delete.
        /// </summary>
        private static Userlist_Item mUserlistData = null;
        /// <summary>
        /// Tracks the open Adduser so that Register does not open a second one; a list refresh sets
        /// it to null.
        /// </summary>
        private Adduser mAddUserForNew;

        #region Inital
        public Settings()
        {
            InitializeComponent();



            Adduser.UpdateUserlist_delegate += Adduser_UpdateUserlist_delegate;
            MainWindow.CloseDialog_delegate += MainWindow_CloseDialog_delegate;
           
        }
        /******* MainWindow delegate : Close all dialog when closing MainWindow ******/
        private void MainWindow_CloseDialog_delegate()
        {
            this.Close();
        }

        /******* Adduser delegate : Update Userlist ******/
        private void Adduser_UpdateUserlist_delegate()
        {
            Console.WriteLine("Adduser_UpdateUserlist_delegate");
            mUserlist_Item.Clear();
            // A new List is assigned to ItemsSource because a plain List raises no change
            // notifications, so the ListView only refreshes on reassignment.
            mUserlist_Item = new List<Userlist_Item>();
            foreach (KeyValuePair<string, FRUser> userlist in MainWindow.UserList)
            {
                Userlist_Item item = new Userlist_Item{
                    Name = userlist.Key,
                    RegisterSource = CommonFunc.Base64StringToBitmapImage(userlist.Value.Photo)
                };
                mUserlist_Item.Add(item);
                
            }
            userlistListView.ItemsSource = mUserlist_Item;
            mAddUserForNew = null;
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            mUserlist_Item = new List<Userlist_Item>();
            foreach (KeyValuePair<string, FRUser> userlist in MainWindow.UserList)
            {
                Userlist_Item item = new Userlist_Item();
                item.Name = userlist.Key;
                item.RegisterSource = CommonFunc.Base64StringToBitmapImage(userlist.Value.Photo);
                mUserlist_Item.Add(item);

            }
            userlistListView.ItemsSource = mUserlist_Item;

        }

        #endregion

        #region EventHandler

        // Set data for delete button
        private void ListViewItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            
            // Content is the Userlist_Item bound to the clicked row. Delete stays disabled until a
            // row is clicked.
            mUserlistData = ((ListViewItem)sender).Content as Userlist_Item;
            Console.WriteLine("SelectedIndex: {0}", mUserlistData.Name);
            Delete.IsEnabled = true;
          
           
        }

        private void Register_Click(object sender, RoutedEventArgs e)
        {
            // Only single dialog
            if ((mAddUserForNew == null) || (mAddUserForNew.IsVisible == false))
            {

                mAddUserForNew = new Adduser();
                mAddUserForNew.Show();
            }
            
        }
      
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
           
            if (mUserlistData == null)
                return;

            string userId = mUserlistData.Name;
            if (MessageBox.Show("Do you want to delete the user (" + userId + ") ?", "Delete", 
                MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {

                // Kept so it can be re-added if writing fails. The indexer throws if userId is no
                // longer in the list.
                FRUser user = MainWindow.UserList[userId];
                MainWindow.UserList.Remove(userId);

              
                string templeFilename = "template.txt";
                string templeFile = Environment.GetFolderPath(Environment.SpecialFolder.Personal) +
                                    "/Fabrikam Labs/ScreenLock/" + templeFilename;

                try
                {
                    // Uses the same overwrite and line format as Adduser.Add_Click, so the file
                    // always mirrors UserList.
                    using (System.IO.StreamWriter sw = new System.IO.StreamWriter(templeFile, false))
                    {
                        foreach (KeyValuePair<string, FRUser> userlist in MainWindow.UserList)
                        {
                            sw.WriteLine(userlist.Key + "===" + Convert.ToBase64String(userlist.Value.Templete) + "!!!" + userlist.Value.Photo);

                        }
                    }
                }
                catch (Exception ex)
                {
                    // Not saved: the user goes back into the list
                    MainWindow.UserList.Add(userId, user);
                    MessageBox.Show("The user could not be deleted: " + ex.Message);
                    return;
                }


                // Rebuilds the list only after the file has been written; this also sets
                // mAddUserForNew to null.
                Adduser_UpdateUserlist_delegate();
                mUserlistData = null;
                Delete.IsEnabled = false;
                
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Both events are static and would keep this window referenced until it unsubscribes.
            Adduser.UpdateUserlist_delegate -= Adduser_UpdateUserlist_delegate;
            MainWindow.CloseDialog_delegate -= MainWindow_CloseDialog_delegate;

        }
       
        #endregion

        /// <summary>
        /// One ListView row: Name is the UserList key, and RegisterSource is the decoded photo.
        /// </summary>
        private class Userlist_Item
        {
            public string Name { get; set; }

            public BitmapImage RegisterSource { get; set; }
        }
    }
}
