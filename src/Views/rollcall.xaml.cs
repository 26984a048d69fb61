/*
 * Shows a roll-call list of people the server reports as present, with a Confirm Out button on
 * each row. A refresh sends an attendance request built from the current filter. Its reply handler
 * fills a shared list and, depending on the server's reported service version and the filter,
 * chains a visitor request and then a request for visitors without an ID. Each reply appends rows,
 * and the list is bound to cbPresent at the end of the chain. The latest row arrays are kept in
 * fields so each cell, which reaches the page through the static instance, can match its row and
 * send a per-row request whose handler rebuilds the whole list.
 */
using System;
using System.Collections.Generic;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using System.Runtime.CompilerServices;

namespace MultiClockIn.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class rollcall : ContentPage
    {
        /// <summary>
        /// Rows of the last attendance reply: column 0 is the ID, 1 the displayed name, 2 the
        /// notes, and 3 the department when the company name matches the special value. They are
        /// kept so cells and the visitor handlers can look up or rebuild rows.
        /// </summary>
        private string[][] szAreaRows;
        /// <summary>
        /// Rows of the last visitor reply: column 0 is the visit ID, 1 the name, 2 the staff ID and
        /// 3 the notes.
        /// </summary>
        private string[][] szVisitorRows;
        /// <summary>
        /// Rows of the last reply for visitors without an ID: column 0 is the visit ID, 1 the name,
        /// 2 the staff name and 3 the notes.
        /// </summary>
        private string[][] szVisitorNoIDRows;

        /// <summary>
        /// Backing list for cbPresent, which the handlers replace or append to before rebinding.
        /// Each entry's TextColour also marks its kind, which the cell relies on: black for
        /// attendance rows, BlueViolet for visitors and CadetBlue for visitors without an ID.
        /// </summary>
        List<AreaDisplay> areas = new List<AreaDisplay>();
        private DataTemplate dataTemplate = new DataTemplate(typeof(CustomCell));
        /// <summary>
        /// Each constructor sets this to the newest page. CustomCell is a nested class with no page
        /// reference, so it goes through this field to read the row arrays and to pass the page's
        /// handlers.
        /// </summary>
        public static rollcall ip;

        public rollcall()
        {
            InitializeComponent();
            ip = this;

            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
            
            BrandPage();

            // With no server configured, the setup page is pushed first.
            if (App.mp.m_szServer == "")
            {
                // The push is not awaited, so the constructor returns without waiting for it.
                Navigation.PushAsync(new settings());
            }
        }

        /// <summary>
        /// Applies branding from App.mp: the company name goes on lblCompany and the stored hex
        /// colour strings go on both buttons. Color.FromHex needs those strings to be hex colours.
        /// </summary>
        public void BrandPage()
        {
            lblCompany.Text = App.mp.m_szName;
            lblCompany.HorizontalOptions = LayoutOptions.End;

            btnRefresh.BackgroundColor = Color.FromHex(App.mp.m_szColour);
            btnRefresh.TextColor = Color.FromHex(App.mp.m_szTextColour);

            btnCancel.BackgroundColor = Color.FromHex(App.mp.m_szColour);
            btnCancel.TextColor = Color.FromHex(App.mp.m_szTextColour);
        }

        /// <summary>
        /// Starts the load chain, and the reply goes to HandleReturn. It sends ID "0" and an empty
        /// name, unlike the cell's request, which sends a row's own ID and name.
        /// </summary>
        void Refresh_Tapped(Object sender, EventArgs e)
        {
            string szMode = "0";
            string szCriteria = "";
            
            // Filter 0 sends mode "0" with no criteria. Filter 1 sends mode "0" with the selected
            // areas, 2 sends mode "1" with the selected work groups, and 3 sends mode "2" with the
            // selected base locations. Any other value keeps mode "0" and empty criteria.
            if (App.mp.m_nFilter == 0)
            {
                szMode = "0";
            }
            else if (App.mp.m_nFilter == 2)
            {
                szMode = "1";
                foreach (string sz in App.mp.selectedWorkGroups)
                {
                    // Each value is quoted and followed by a comma, so selections A and B give
                    // 'A','B', before the trailing comma is trimmed below.
                    szCriteria = szCriteria + "'" + sz + "',";
                }
            }
            else if (App.mp.m_nFilter == 1)
            {
                szMode = "0";

                foreach (string sz in App.mp.selectedAreas)
                {
                    szCriteria = szCriteria + "'" + sz + "',";
                }
            }
            else if (App.mp.m_nFilter == 3)
            {
                szMode = "2";
                foreach (string sz in App.mp.selectedBaseLocations)
                {
                    szCriteria = szCriteria + "'" + sz + "',";
                }
            }

            // Drops the trailing comma, so 'A','B', becomes 'A','B'. With nothing selected, or
            // under filter 0, the fixed placeholder is sent instead of empty criteria.
            if (szCriteria.Length > 0)
            {
                szCriteria = szCriteria.Substring(0, szCriteria.Length - 1);
            }
            else
            {
                szCriteria = "zzzzzzzzzz";
            }

            // For the special company name the department endpoint is used. Its rows carry a
            // fourth department column, which HandleReturn and the cell layout read.
            if (App.mp.m_szName == "PRINELIN")
            {
                App.mp.CallServerFunctionRetry(this, "AttendanceInformationByDepartment?ID=" + App.Encrypt("0") + "&fullName=" + App.Encrypt("") + "&mode=" + App.Encrypt(szMode) + "&criteria=" + App.Encrypt(szCriteria), false, HandleReturn, HandleFail, true);
            }
            else
            {
                App.mp.CallServerFunctionRetry(this, "AttendanceInformation?ID=" + App.Encrypt("0") + "&fullName=" + App.Encrypt("") + "&mode=" + App.Encrypt(szMode) + "&criteria=" + App.Encrypt(szCriteria), false, HandleReturn, HandleFail, true);
            }
        }

        /// <summary>
        /// Handles the attendance reply and rebuilds areas from scratch. Below service version 1032
        /// it binds the list and the chain ends. At 1032 or above it leaves binding to the visitor
        /// handlers and requests visitors, building the filter the same way Refresh_Tapped does.
        /// </summary>
        public bool HandleReturn(String szIn)
        {
            if (szIn != null)
            {
                szAreaRows = App.mp.getReturnedRows(szIn);
                // A fresh list drops rows that earlier visitor replies had appended, before the
                // chain appends new ones.
                this.areas = new List<AreaDisplay>();
                this.dataTemplate = new DataTemplate(typeof(CustomCell));

                if(szAreaRows != null )
                {
                    for (int i = 0; i < szAreaRows.Length; i++)
                    {
                        AreaDisplay area = new AreaDisplay();

                        // Each row needs at least three columns, or four for the special company
                        // name, or the indexing throws.
                        area.Name = szAreaRows[i][1];
                        area.ID = szAreaRows[i][0];
                        area.Notes = szAreaRows[i][2];
                        // Black marks an attendance row; the cell checks this colour to choose the
                        // attendance endpoint.
                        area.TextColour =  Colors.Black;

                        if (App.mp.m_szName == "PRINELIN")
                        {
                            area.Department = szAreaRows[i][3];
                        }

                        this.areas.Add(area);
                    }

                    // Below 1032 the list is bound here. Otherwise HandleVisitor or
                    // HandleVisitorNoID binds it later.
                    if (App.mp.Int32Parse(App.m_szServiceVer) < 1032)
                    {
                        cbPresent.ItemsSource = this.areas;
                        cbPresent.ItemTemplate = this.dataTemplate;
                    }
                }
            }

            // This runs even when szIn is null. A missing attendance reply therefore still leads
            // to a visitor request, whose rows are appended to whatever areas already holds.
            if (App.mp.Int32Parse(App.m_szServiceVer) >= 1032)
            {
                string szMode = "0";
                string szCriteria = "";

                if (App.mp.m_nFilter == 0)
                {
                    szMode = "0";
                }
                else if( App.mp.m_nFilter == 2 )
                {
                    szMode = "1";
                    foreach ( string sz in App.mp.selectedWorkGroups)
                    {
                        szCriteria = szCriteria + "'" + sz + "',";
                    }
                }
                else if (App.mp.m_nFilter == 1)
                {
                    szMode = "0";

                    foreach (string sz in App.mp.selectedAreas)
                    {
                        szCriteria = szCriteria + "'" + sz + "',";
                    }
                }
                else if (App.mp.m_nFilter == 3)
                {
                    szMode = "2";
                    foreach (string sz in App.mp.selectedBaseLocations)
                    {
                        szCriteria = szCriteria + "'" + sz + "',";
                    }
                }

                if (szCriteria.Length > 0)
                {
                    szCriteria = szCriteria.Substring(0, szCriteria.Length - 1);
                }
                else
                {
                    szCriteria = "zzzzzzzzzz";
                }

                // The reply goes to HandleVisitor. ID and StaffID are "0" here, whereas the cell's
                // per-row call sends real values.
                App.mp.CallServerFunctionRetry(this, "VisitorInformation?ID=" + App.Encrypt("0") + "&StaffID=" + App.Encrypt("0") + "&mode=" + App.Encrypt(szMode) + "&criteria=" + App.Encrypt(szCriteria), false, HandleVisitor, HandleFail, true);
            }

            return true;
        }

        /// <summary>
        /// Handles the reply to a cell's visitor confirm-out request. It rebuilds the list in
        /// display order from the cached attendance rows, the new visitor rows and the cached no-ID
        /// rows, then rebinds. It chains no further request, and a null reply leaves the list
        /// unchanged.
        /// </summary>
        public bool HandleVisitor2(String szIn)
        {
            if (szIn != null)
            {
                this.areas = new List<AreaDisplay>();

                this.dataTemplate = new DataTemplate(typeof(CustomCell));

                if (szAreaRows != null)
                {
                    for (int i = 0; i < szAreaRows.Length; i++)
                    {
                        AreaDisplay area = new AreaDisplay();

                        area.Name = szAreaRows[i][1];
                        area.ID = szAreaRows[i][0];
                        area.Notes = szAreaRows[i][2];
                        area.TextColour = Colors.Black;

                        if (App.mp.m_szName == "PRINELIN")
                        {
                            area.Department = szAreaRows[i][3];
                        }

                        this.areas.Add(area);
                    }
                }

                // Only the visitor array is replaced; the other two come from earlier replies.
                szVisitorRows = App.mp.getReturnedRows(szIn);

                if (szVisitorRows != null)
                {
                    for (int i = 0; i < szVisitorRows.Length; i++)
                    {
                        AreaDisplay area = new AreaDisplay();

                        area.Name = szVisitorRows[i][1];
                        area.VisitID = szVisitorRows[i][0];
                        area.ID = szVisitorRows[i][2];
                        area.Notes = szVisitorRows[i][3];
                        area.TextColour =  Colors.BlueViolet;

                        this.areas.Add(area);
                    }
                }

                if (szVisitorNoIDRows != null)
                {
                    for (int i = 0; i < szVisitorNoIDRows.Length; i++)
                    {
                        AreaDisplay area = new AreaDisplay();

                        area.Name = szVisitorNoIDRows[i][1];
                        area.VisitID = szVisitorNoIDRows[i][0];
                        area.StaffName = szVisitorNoIDRows[i][2];
                        area.Notes = szVisitorNoIDRows[i][3];
                        area.ID = "-1";
                        area.TextColour = Colors.CadetBlue;

                        this.areas.Add(area);
                    }
                }

                cbPresent.ItemsSource = this.areas;
                cbPresent.ItemTemplate = this.dataTemplate;
            }

            return true;
        }

        /// <summary>
        /// Handles the chained visitor reply by appending visitor rows after the attendance rows
        /// that HandleReturn put in areas. It binds the list when the chain ends here, which is
        /// below version 1037 or under filter 0 or 3. Otherwise it requests visitors without an ID,
        /// and that reply goes to HandleVisitorNoID.
        /// </summary>
        public bool HandleVisitor(String szIn)
        {
            if (szIn != null)
            {
                szVisitorRows = App.mp.getReturnedRows(szIn);

                if (szVisitorRows != null)
                {
                    for (int i = 0; i < szVisitorRows.Length; i++)
                    {
                        AreaDisplay area = new AreaDisplay();

                        area.Name = szVisitorRows[i][1];
                        area.VisitID = szVisitorRows[i][0];
                        area.ID = szVisitorRows[i][2];
                        area.Notes = szVisitorRows[i][3];
                        area.TextColour = Colors.BlueViolet;

                        this.areas.Add(area);
                    }

                    // If the reply has no rows, this binding is skipped and the list bound before
                    // this chain started stays on screen.
                    if( (App.mp.Int32Parse(App.m_szServiceVer) < 1037) || App.mp.m_nFilter == 0 || App.mp.m_nFilter == 3)
                    {
                        cbPresent.ItemsSource = this.areas;
                        cbPresent.ItemTemplate = this.dataTemplate;
                    }
                }
            }

            // This is the exact opposite of the condition above, so when rows exist only one of
            // binding or the no-ID request happens. At version 1037 or above under filter 1 or 2,
            // the request goes out even if this reply was null.
            if ((App.mp.Int32Parse(App.m_szServiceVer) >= 1037) && App.mp.m_nFilter != 0 && App.mp.m_nFilter != 3)
            {
                // This request sends no filter criteria; every parameter is "0".
                App.mp.CallServerFunctionRetry(this, "VisitorInformationNoID?ID=" + App.Encrypt("0") + "&StaffName=" + App.Encrypt("0") + "&UnitID=" + App.Encrypt("0"), false, HandleVisitorNoID, HandleFail, true);
            }

            return true;
        }

        /// <summary>
        /// Handles the reply to a cell's no-ID confirm-out request. It works like HandleVisitor2
        /// but replaces the no-ID array with the reply and reuses the cached attendance and visitor
        /// arrays. The result is rebound with no further request.
        /// </summary>
        public bool HandleVisitorNoID2(String szIn)
        {
            if (szIn != null)
            {
                this.areas = new List<AreaDisplay>();

                this.dataTemplate = new DataTemplate(typeof(CustomCell));

                if (szAreaRows != null)
                {
                    for (int i = 0; i < szAreaRows.Length; i++)
                    {
                        AreaDisplay area = new AreaDisplay();

                        area.Name = szAreaRows[i][1];
                        area.ID = szAreaRows[i][0];
                        area.Notes = szAreaRows[i][2];
                        area.TextColour = Colors.Black;

                        if (App.mp.m_szName == "PRINELIN")
                        {
                            area.Department = szAreaRows[i][3];
                        }

                        this.areas.Add(area);
                    }
                }

                if (szVisitorRows != null)
                {
                    for (int i = 0; i < szVisitorRows.Length; i++)
                    {
                        AreaDisplay area = new AreaDisplay();

                        area.Name = szVisitorRows[i][1];
                        area.VisitID = szVisitorRows[i][0];
                        area.ID = szVisitorRows[i][2];
                        area.Notes = szVisitorRows[i][3];
                        area.TextColour = Colors.BlueViolet;

                        this.areas.Add(area);
                    }
                }

                szVisitorNoIDRows = App.mp.getReturnedRows(szIn);

                if (szVisitorNoIDRows != null)
                {
                    for (int i = 0; i < szVisitorNoIDRows.Length; i++)
                    {
                        AreaDisplay area = new AreaDisplay();

                        area.Name = szVisitorNoIDRows[i][1];
                        area.VisitID = szVisitorNoIDRows[i][0];
                        area.StaffName = szVisitorNoIDRows[i][2];
                        area.Notes = szVisitorNoIDRows[i][3];
                        area.ID = "-1";
                        area.TextColour = Colors.CadetBlue;

                        this.areas.Add(area);
                    }
                }

                cbPresent.ItemsSource = this.areas;
                cbPresent.ItemTemplate = this.dataTemplate;
            }

            return true;
        }

        /// <summary>
        /// Last step of the chain: appends no-ID rows with ID "-1" and CadetBlue text after the
        /// attendance and visitor rows, then binds the list. If the reply has no rows, nothing is
        /// bound.
        /// </summary>
        public bool HandleVisitorNoID(String szIn)
        {
            if (szIn != null)
            {
                szVisitorNoIDRows = App.mp.getReturnedRows(szIn);

                if (szVisitorNoIDRows != null)
                {
                    for (int i = 0; i < szVisitorNoIDRows.Length; i++)
                    {
                        AreaDisplay area = new AreaDisplay();

                        area.Name = szVisitorNoIDRows[i][1];
                        area.VisitID = szVisitorNoIDRows[i][0];
                        area.StaffName = szVisitorNoIDRows[i][2];
                        area.Notes = szVisitorNoIDRows[i][3];
                        area.ID = "-1";
                        area.TextColour = Colors.CadetBlue;

                        this.areas.Add(area);
                    }

                    cbPresent.ItemsSource = this.areas;
                    cbPresent.ItemTemplate = this.dataTemplate;
                }
            }

            return true;
        }

        /// <summary>
        /// Shared failure callback for every request. It returns false and leaves the page, the
        /// cached rows and the list as they were.
        /// </summary>
        public bool HandleFail(FailData fd)
        {
            return false;
        }

        /// <summary>
        /// Row view for cbPresent: labels bound to the entry's name, department and notes, plus a
        /// Confirm Out button. The labels take their colour from TextColour, which the click
        /// handler reads back to tell which kind of row it is.
        /// </summary>
        private class CustomCell : ViewCell
        {
            private Label areaText;
            private Label notesText;
            private Label departmentText;
            private Button selectedText;

            /// <summary>
            /// Click handler for Confirm Out. It finds the cached rows whose name equals this
            /// cell's label text, rebuilds the filter criteria as Refresh_Tapped does, and sends
            /// the row's values to an endpoint chosen by the row colour. Every matching row sends
            /// its own request, so duplicate names send several.
            /// </summary>
            public void cbAreas_SelectionChanged(object sender, EventArgs e)
            {

                for (int i = 0; i < rollcall.ip.szAreaRows.Length; i++)
                {
                    string[] szAreaRow = rollcall.ip.szAreaRows[i];

                    if (szAreaRow[1] == areaText.Text)
                    {
                        string szMode = "0";
                        string szCriteria = "";

                        if (App.mp.m_nFilter == 0)
                        {
                            szMode = "0";
                        }
                        else if (App.mp.m_nFilter == 2)
                        {
                            szMode = "1";
                            foreach (string sz in App.mp.selectedWorkGroups)
                            {
                                szCriteria = szCriteria + "'" + sz + "',";
                            }
                        }
                        else if (App.mp.m_nFilter == 1)
                        {
                            szMode = "0";

                            foreach (string sz in App.mp.selectedAreas)
                            {
                                szCriteria = szCriteria + "'" + sz + "',";
                            }
                        }
                        else if (App.mp.m_nFilter == 3)
                        {
                            szMode = "2";
                            foreach (string sz in App.mp.selectedBaseLocations)
                            {
                                szCriteria = szCriteria + "'" + sz + "',";
                            }
                        }

                        if (szCriteria.Length > 0)
                        {
                            szCriteria = szCriteria.Substring(0, szCriteria.Length - 1);
                        }
                        else
                        {
                            szCriteria = "zzzzzzzzzz";
                        }

                        // Any colour other than BlueViolet takes the attendance path, so a
                        // CadetBlue row whose name matches an attendance row also sends this
                        // request. The reply goes to HandleReturn, which restarts the full load
                        // chain.
                        if (notesText.TextColor != Colors.BlueViolet)
                        {
                            if (App.mp.m_szName == "PRINELIN")
                            {
                                App.mp.CallServerFunctionRetry(rollcall.ip, "AttendanceInformationByDepartment?ID=" + App.Encrypt(szAreaRow[0]) + "&fullName=" + App.Encrypt(szAreaRow[1]) + "&mode=" + App.Encrypt(szMode) + "&criteria=" + App.Encrypt(szCriteria), false, rollcall.ip.HandleReturn, rollcall.ip.HandleFail, true);
                            }
                            else
                            {
                                App.mp.CallServerFunctionRetry(rollcall.ip, "AttendanceInformation?ID=" + App.Encrypt(szAreaRow[0]) + "&fullName=" + App.Encrypt(szAreaRow[1]) + "&mode=" + App.Encrypt(szMode) + "&criteria=" + App.Encrypt(szCriteria), false, rollcall.ip.HandleReturn, rollcall.ip.HandleFail, true);
                            }                        
                        }
                    }
                }

                // Visitor rows send the visit ID and the staff ID from column 2, and only when the
                // cell is BlueViolet. HandleVisitor2 rebuilds the list from the reply.
                if (rollcall.ip.szVisitorRows != null)
                {
                    for (int i = 0; i < rollcall.ip.szVisitorRows.Length; i++)
                    {
                        string[] szAreaRow = rollcall.ip.szVisitorRows[i];

                        if (szAreaRow[1] == areaText.Text)
                        {
                            string szMode = "0";
                            string szCriteria = "";

                            if (App.mp.m_nFilter == 0)
                            {
                                szMode = "0";
                            }
                            else if (App.mp.m_nFilter == 2)
                            {
                                szMode = "1";
                                foreach (string sz in App.mp.selectedWorkGroups)
                                {
                                    szCriteria = szCriteria + "'" + sz + "',";
                                }
                            }
                            else if (App.mp.m_nFilter == 1)
                            {
                                szMode = "0";

                                foreach (string sz in App.mp.selectedAreas)
                                {
                                    szCriteria = szCriteria + "'" + sz + "',";
                                }
                            }
                            else if (App.mp.m_nFilter == 3)
                            {
                                szMode = "2";
                                foreach (string sz in App.mp.selectedBaseLocations)
                                {
                                    szCriteria = szCriteria + "'" + sz + "',";
                                }
                            }

                            if (szCriteria.Length > 0)
                            {
                                szCriteria = szCriteria.Substring(0, szCriteria.Length - 1);
                            }
                            else
                            {
                                szCriteria = "zzzzzzzzzz";
                            }

                            if (notesText.TextColor == Colors.BlueViolet)
                            {
                                App.mp.CallServerFunctionRetry(rollcall.ip, "VisitorInformation?ID=" + App.Encrypt(szAreaRow[0]) + "&StaffID=" + App.Encrypt(szAreaRow[2]) + "&mode=" + App.Encrypt(szMode) + "&criteria=" + App.Encrypt(szCriteria), false, rollcall.ip.HandleVisitor2, rollcall.ip.HandleFail, true);
                            }
                        }
                    }
                }

                if (rollcall.ip.szVisitorNoIDRows != null)
                {
                    for (int i = 0; i < rollcall.ip.szVisitorNoIDRows.Length; i++)
                    {
                        string[] szAreaRow = rollcall.ip.szVisitorNoIDRows[i];

                        // No-ID rows need CadetBlue text, service version 1037 or above, and a
                        // filter other than 3. The staff name from column 2 is sent and the reply
                        // goes to HandleVisitorNoID2.
                        if (szAreaRow[1] == areaText.Text && notesText.TextColor == Colors.CadetBlue && (App.mp.Int32Parse(App.m_szServiceVer) >= 1037) && App.mp.m_nFilter != 3)
                        {
                            App.mp.CallServerFunctionRetry(rollcall.ip, "VisitorInformationNoID?ID=" + App.Encrypt(szAreaRow[0]) + "&StaffName=" + App.Encrypt(szAreaRow[2]) + "&UnitID=" + App.Encrypt("0"), false, rollcall.ip.HandleVisitorNoID2, rollcall.ip.HandleFail, true);                      
                        }
                    }
                }
            }

            /// <summary>
            /// Builds the row layout once per cell. The bindings resolve against the entry set as
            /// the cell's binding context.
            /// </summary>
            public CustomCell()
            {

                areaText = new Label();
                areaText.VerticalTextAlignment = TextAlignment.Center;
                areaText.HorizontalTextAlignment = TextAlignment.Start;
                areaText.FontSize = 12;

                areaText.SetBinding(Label.TextColorProperty, "TextColour");

                areaText.BackgroundColor = Colors.White;
                areaText.SetBinding(Label.TextProperty, "Name");

                departmentText = new Label();
                departmentText.VerticalTextAlignment = TextAlignment.Center;
                departmentText.HorizontalTextAlignment = TextAlignment.Start;
                departmentText.FontSize = 12;

                departmentText.SetBinding(Label.TextColorProperty, "TextColour");
                departmentText.BackgroundColor = Colors.White;
                departmentText.SetBinding(Label.TextProperty, "Department");

                notesText = new Label();
                notesText.VerticalTextAlignment = TextAlignment.Center;
                notesText.HorizontalTextAlignment = TextAlignment.Start;
                notesText.FontSize = 12;

                notesText.SetBinding(Label.TextColorProperty, "TextColour");
                notesText.BackgroundColor = Colors.White;
                notesText.SetBinding(Label.TextProperty, "Notes");

                selectedText = new Button();
                selectedText.Margin = new Thickness(3);
                selectedText.BackgroundColor = Color.FromHex(App.mp.m_szColour);
                selectedText.TextColor = Color.FromHex(App.mp.m_szTextColour);
                selectedText.FontSize = 10;
                selectedText.Text = "Confirm Out";
                // Each cell wires its own handler, so a click compares only that cell's label text
                // and colour.
                selectedText.Clicked += (object sender, EventArgs e) => cbAreas_SelectionChanged(sender, e);
                selectedText.SetBinding(Button.IsPressedProperty, "Selected");

                Grid grid = new Grid();
                RowDefinition rowDefinition = new RowDefinition();
                grid.RowDefinitions.Add(rowDefinition);

                ColumnDefinition columnDefinition = new ColumnDefinition();
                // With the special company name the row has four columns: name, department, notes
                // and button. Otherwise it has three columns, name, notes and button, and
                // departmentText is never added.
                if (App.mp.m_szName == "PRINELIN")
                {
                    grid.ColumnDefinitions.Add(columnDefinition);
                    grid.ColumnDefinitions.Add(columnDefinition);
                    grid.ColumnDefinitions.Add(columnDefinition);
                    grid.ColumnDefinitions.Add(columnDefinition);
                    grid.Children.Add(selectedText);
                    Grid.SetRow(selectedText, 0);
                    Grid.SetColumn(selectedText, 3);

                    grid.Children.Add(areaText);
                    Grid.SetRow(areaText, 0);
                    Grid.SetColumn(areaText, 0);

                    grid.Children.Add(notesText);
                    Grid.SetRow(notesText, 0);
                    Grid.SetColumn(notesText, 2);

                    grid.Children.Add(departmentText);
                    Grid.SetRow(departmentText, 0);
                    Grid.SetColumn(departmentText, 1);
                }
                else
                {
                    grid.ColumnDefinitions.Add(columnDefinition);
                    grid.ColumnDefinitions.Add(columnDefinition);
                    grid.ColumnDefinitions.Add(columnDefinition);
                    grid.Children.Add(selectedText);
                    Grid.SetRow(selectedText, 0);
                    Grid.SetColumn(selectedText, 2);

                    grid.Children.Add(areaText);
                    Grid.SetRow(areaText, 0);
                    Grid.SetColumn(areaText, 0);

                    grid.Children.Add(notesText);
                    Grid.SetRow(notesText, 0);
                    Grid.SetColumn(notesText, 1);
                }
                View = grid;
            }
        }

        /// <summary>
        /// Binding source for one row. Its property names must match the binding paths in
        /// CustomCell.
        /// </summary>
        private class AreaDisplay
        {
            public Color TextColour { get; set; }

            public string Name { get; set; }

            public string ID { get; set; }
            public string VisitID { get; set; }
            public string StaffName { get; set; }
            public string Department { get; set; }
            public string Notes { get; set; }

            public bool Selected { get; set; }
        }

        /// <summary>
        /// Pops this page off the navigation stack; the task is not awaited.
        /// </summary>
        private void btnCancel_Clicked(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }
    }
}
