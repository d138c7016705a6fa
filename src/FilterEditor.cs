/*
 * Provides the editing pane for the CAMLFilter web part: a list of filters, a property panel for
 * the selected filter, an OR switch and two debug checkboxes, all inside one conditional
 * UpdatePanel, plus a client script that shows or hides options while the user edits. The working
 * list of Filter objects lives in this editor's ViewState under VS_Filters. SyncChanges seeds it
 * from the web part, the add, delete and move handlers load it, change it and store it back, and
 * ApplyChanges writes it to the web part together with the connected list ID. OnPreRender rebuilds
 * the list box from that copy on every request, so position 0 is the entry for creating a new
 * filter and position N, for N of 1 or more, holds filter N − 1 with the string of N − 1 as its
 * value.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Examples.CAMLFilter
{
    class FilterEditor : EditorPart
    {
        /// <summary>
        /// ViewState key under which the working List&lt;Filter&gt; is kept between postbacks;
        /// loadFiltersFromViewState and saveFiltersToViewState both use it.
        /// </summary>
        private const String VS_Filters = "VS_CAMLFilters";
        /// <summary>
        /// Used both as the UpdatePanel ID and as the UpdateProgress target, so the two must stay
        /// equal for the wait text to appear.
        /// </summary>
        private const String UpdatePanel_ID = "upCAMLFilterEditor";

        // Интерфейсные контролы
        
        // Контролы, расположенные в панели (что позволяет оформить ветку обновления кусками)
        private UpdatePanel upWork;

        // Отображаемые фильтры
        private ListBox lbFilters;
        /// <summary>
        /// Move the selected filter one place up or down. OnPreRender enables them only where a
        /// neighbour exists.
        /// </summary>
        private Button btnUp, btnDown;

        // Панель свойств фильтра
        private DropDownList ddlFields;
        private DropDownList ddlConditions;
        private DropDownList ddlValueSources;
        private TextBox tbValue;
        private CheckBox cbUseLookupId;
        private CheckBox cbIncludeTimeValue;
        private CheckBox cbAllowEmptyValue;
        private CheckBox cbIsMulti;
        private TextBox tbDelimiter;
        private TextBox tbCAML;
        private CheckBox cbIsActive;


        // Управление фильтрами
        private CheckBox cbUseOr;
        /// <summary>
        /// btnAddFilter both adds a new filter and saves an existing one. OnPreRender switches its
        /// text depending on whether the "new filter" entry is selected.
        /// </summary>
        private Button btnAddFilter, btnDeleteFilter;

        // Настройки отладки
        private CheckBox cbDebug;
        private CheckBox cbInfo;

        // Признак внесенных изменений
        private Label lChanged;

        // Контролы настроек
        private PlaceHolder phFilterControls;
        /// <summary>
        /// The panels below are toggled on the client by redrawFilter. IsNull and IsNotNull hide
        /// the multi, lookup and CAML panels, and hide the value box as well when the source is
        /// Constant. Between, NotBetween, In, AllIncludes and AllNotIncludes force the multi
        /// checkbox on. CAML shows pCAML. pUseLookupId stays only for Lookup and User field types,
        /// and pIncludeTimeValue only for DateTime.
        /// </summary>
        private Panel pFilterName;
        private Panel pFilter;
        private Panel pValueSources;
        private Panel pValue;
        private Panel pAllowEmptyValue;
        private Panel pIsMulti;
        private Panel pUseLookupId;
        private Panel pIncludeTimeValue;
        private Panel pCAML;

        /// <summary>
        /// lTitle shows either the connected list and web part or the not-connected message. It is
        /// set in OnPreRender.
        /// </summary>
        private Label lTitle;
        private Label lFilterName;
        /// <summary>
        /// lVSHint and lCondHint are filled only by the client script from the VSHints and
        /// CondHints tables. The server never sets their text.
        /// </summary>
        private Label lVSHint;
        private Label lCondHint;
        /// <summary>
        /// Validation messages from the handlers, each followed by a space. Empty text means the
        /// last check passed.
        /// </summary>
        private Label lErrors;

        // Хранилище ID оборачиваемого списка
        private HiddenField hfListId;



        // Локаль
        private Locale locale = new Locale();

        // Доступ к локальному WebPart
        CAMLFilter camlFilter
        {
            // Null when the part being edited is not a CAMLFilter, because of the as cast. Every
            // member below uses it without a null test.
            get { return WebPartToEdit as CAMLFilter; }
        }

        // Оборачиваемый список
        SPList list;

        // Загруженные фильтры
        private List<Filter> filters = new List<Filter>();


        // Для отображения фильтров
        protected override void OnPreRender(EventArgs e)
        {
            // Выполним обработчик предка
            base.OnPreRender(e);

            // Если к списку подключились
            if (camlFilter.ListView != null)
            {
                // Откроем настройки фильтра
                phFilterControls.Visible = true;

                // Обновим заголовок
                list = SPContext.Current.Web.Lists[((DataFormWebPart)camlFilter.ListView).ListId];
                // The connected view is cast to DataFormWebPart to get its list ID, which is
                // looked up in the current web. The title then names both the list and the view's
                // display title.
                lTitle.Text = String.Format(SPUtility.GetLocalizedString("$Resources:WPEConnected", "Examples.CAMLFilter", locale), list.Title, ((System.Web.UI.WebControls.WebParts.WebPart)camlFilter.ListView).DisplayTitle) + "<br/>";
                // Kept in a hidden field so that ApplyChanges, running on a later postback, can
                // save the ID without re-reading the connection.
                hfListId.Value = ((DataFormWebPart)camlFilter.ListView).ListId.ToString();

                // Запоминаем последний выбранный фильтр
                int selectedIndex = lbFilters.SelectedIndex;

                // Наполняем фильтры
                lbFilters.Items.Clear();
               
                // Первый фильтр для создания нового
                lbFilters.Items.Add(new ListItem(SPUtility.GetLocalizedString("$Resources:WPNewFilter", "Examples.CAMLFilter", locale), ""));

                // Загружаем фильтры из ViewState
                loadFiltersFromViewState();

                // Наполняем Filters
                if (filters != null)
                    for (int i = 0; i < filters.Count; i++)
                        lbFilters.Items.Add(new ListItem(filters[i].Title, i.ToString()));

                
                // Восстановим последний выбранный фильтр
                lbFilters.SelectedIndex = !Page.IsPostBack ?  0 : (selectedIndex < lbFilters.Items.Count) ? selectedIndex : lbFilters.Items.Count-1;
                

                // Наполним поля и условия фильтров
                if (ddlFields.Items.Count == 0)
                {
                    // The field list is built once, because drop-down items survive postbacks in
                    // the control's own view state.
                    string fType;

                    // Each item's value is "InternalName|type", which btnAddFilter_Click splits
                    // and lbFilters_SelectedIndexChanged rebuilds to reselect the field. Fields
                    // whose type string is null or empty are left out.
                    foreach (SPField f in list.Fields)
                    {
                        fType = Filter.GetFieldType(f);

                        // Отсеим неподдерживаемые типы полей
                        if (!String.IsNullOrEmpty(fType))
                            ddlFields.Items.Add(new ListItem(String.Format("{0} ({1}: {2})", f.Title, f.InternalName, fType), String.Format("{0}|{1}", f.InternalName, fType)));
                    }
                }

                // Values are the enum's integer as text, so the handlers can turn them back with
                // Int32.Parse. Like the fields, each list is filled only while it is empty.
                if (ddlConditions.Items.Count == 0)
                {
                    foreach (Condition c in Enum.GetValues(typeof(Condition)))
                        ddlConditions.Items.Add(new ListItem(SPUtility.GetLocalizedString("$Resources:Condition"+c, "Examples.CAMLFilter", locale), ((Int32)c).ToString()));
                }

                // Value sources follow the same pattern, with display text taken from
                // "ValueSource" plus the enum name in the resources.
                if (ddlValueSources.Items.Count == 0)
                {
                    foreach (ValueSource vs in Enum.GetValues(typeof(ValueSource)))
                        ddlValueSources.Items.Add(new ListItem(SPUtility.GetLocalizedString("$Resources:ValueSource"+vs, "Examples.CAMLFilter", locale), ((Int32)vs).ToString()));
                }

                // Если на фильтр есть ссылка, обновим свойства фильтра
                if (lbFilters.SelectedItem != null)
                {
                    // The selection was restored just above. On the first load it is position 0.
                    // On a postback the old position is kept, or clamped to the last item when the
                    // list shrank: for example, old position 4 with only 4 items becomes 3. An old
                    // position of −1 stays −1, which leads to the else branch.
                    pFilterName.Visible = true;
                    pFilter.Visible = true;

                    // An empty value marks the "new filter" entry. Deleting and moving make no
                    // sense for it, so those controls are switched off.
                    if (String.IsNullOrEmpty(lbFilters.SelectedValue))
                    {
                        // Подготовим интрфейс для вставки нового фильтра
                        lFilterName.Text = SPEncode.HtmlEncode(lbFilters.SelectedItem.Text);
                        btnDeleteFilter.Visible = false;

                        btnAddFilter.Text = SPUtility.GetLocalizedString("$Resources:WPEAddFilter", "Examples.CAMLFilter", locale);

                        btnUp.Enabled = false;
                        btnDown.Enabled = false;
                    }
                    else
                    {
                        // The filter title is HTML-encoded before it goes into the localized
                        // header.
                        lFilterName.Text = String.Format(SPUtility.GetLocalizedString("$Resources:WPEFilterName", "Examples.CAMLFilter", locale), SPEncode.HtmlEncode(lbFilters.SelectedItem.Text));
                        btnDeleteFilter.Visible = true;

                        btnAddFilter.Text = SPUtility.GetLocalizedString("$Resources:WPESaveFilter", "Examples.CAMLFilter", locale);

                        // Position 1 is the first real filter, so Up needs at least position 2.
                        // With three filters (positions 0–3), Up is enabled at positions 2 and 3
                        // and Down at positions 1 and 2.
                        btnUp.Enabled = lbFilters.SelectedIndex > 1;
                        btnDown.Enabled = lbFilters.SelectedIndex < lbFilters.Items.Count - 1;
                    }
                }
                else
                {
                    // Nothing is selected, so the property panel and the move buttons are hidden.
                    btnUp.Enabled = false;
                    btnDown.Enabled = false;

                    pFilterName.Visible = false;
                    pFilter.Visible = false;
                }

            }
            else
            {
                // Обновим заголовок
                lTitle.Text = SPUtility.GetLocalizedString("$Resources:WPENotConnected", "Examples.CAMLFilter", locale);

                // Прячем настройки фильтра
                phFilterControls.Visible = false;
            }

        }


        // Создание дочерних элементов
        protected override void CreateChildControls()
        {
            // If any step throws, only the localized error text is added. Fields assigned after
            // the failing step stay null, which is why SyncChanges and ApplyChanges test the
            // checkboxes for null.
            try
            {
                base.CreateChildControls();

                #region Создание интерфейса

                // Создаем UpdatePanel
                upWork = new UpdatePanel();
                // All interactive controls go into this panel's ContentTemplateContainer, so their
                // postbacks refresh only the panel.
                upWork.ID = UpdatePanel_ID;
                // Conditional mode refreshes the panel only when one of its own children posts
                // back, or when Update is called.
                upWork.UpdateMode = UpdatePanelUpdateMode.Conditional;

                // Скрытое поле для хранения ID подключенного списка
                hfListId = new HiddenField();
                // Carries the connected list ID from OnPreRender to ApplyChanges across postbacks.
                hfListId.ID = "hfListId";
                upWork.ContentTemplateContainer.Controls.Add(hfListId);

                // Заголовок
                Panel ptTitle = new Panel();
                ptTitle.CssClass = "UserSectionHead";
                lTitle = new Label();
                lTitle.ID = "lTitle";
                ptTitle.Controls.Add(lTitle);
                upWork.ContentTemplateContainer.Controls.Add(ptTitle);


                // Панель отображения фильтров
                phFilterControls = new PlaceHolder();

                Panel pFilters = new Panel();
                pFilters.CssClass = "UserSectionBody";

                // Панель
                Panel ptFilters = new Panel();
                ptFilters.CssClass = "UserControlGroup";


                Table tFilters = new Table();
                tFilters.CellPadding = 0;
                tFilters.CellSpacing = 0;
                TableRow trFilters = new TableRow();
                TableCell tdFilter = new TableCell();
                tdFilter.VerticalAlign = VerticalAlign.Top;
                TableCell tdFilterButtons = new TableCell();
                tdFilterButtons.VerticalAlign = VerticalAlign.Top;

                trFilters.Cells.Add(tdFilter);
                trFilters.Cells.Add(tdFilterButtons);

                tFilters.Rows.Add(trFilters);

                // Position 0 is always the "new filter" entry, and other items carry the filter
                // index as their value (see OnPreRender).
                lbFilters = new ListBox();
                lbFilters.ID = "lbFilter";
                lbFilters.Rows = 10;
                lbFilters.SelectionMode = ListSelectionMode.Single;
                lbFilters.CssClass = "UserInput";
                // The server event fires only after a postback. AutoPostBack is not set, so the
                // postback is started by the onchange script below.
                lbFilters.SelectedIndexChanged += lbFilters_SelectedIndexChanged;
                // filterPostback first calls confirmChange. If the user keeps unsaved edits, the
                // old selection is put back and no postback happens.
                lbFilters.Attributes.Add("onchange", "filterPostback();");
                tdFilter.Controls.Add(lbFilters);

                btnUp = new Button();
                btnUp.ID = "btnUp";
                btnUp.Width = Unit.Pixel(80);
                btnUp.Text = SPUtility.GetLocalizedString("$Resources:WPEUp", "Examples.CAMLFilter", locale);
                btnUp.CssClass = "UserButton";
                btnUp.Click += new EventHandler(btnUp_Click);
                // Returning false from confirmChange cancels the postback, so a filter with
                // unsaved edits is not moved without consent.
                btnUp.OnClientClick = "return confirmChange();";
                

                btnDown = new Button();
                btnDown.ID = "btnDown";
                btnDown.Width = Unit.Pixel(80);
                btnDown.Text = SPUtility.GetLocalizedString("$Resources:WPEDown", "Examples.CAMLFilter", locale);
                btnDown.CssClass = "UserButton";
                btnDown.Click += new EventHandler(btnDown_Click);
                btnDown.OnClientClick = "return confirmChange();";

                tdFilterButtons.Controls.Add(new LiteralControl("&nbsp;"));
                tdFilterButtons.Controls.Add(btnUp);
                tdFilterButtons.Controls.Add(new LiteralControl("<br/>&nbsp;"));
                tdFilterButtons.Controls.Add(btnDown);

                ptFilters.Controls.Add(tFilters);
                ptFilters.Controls.Add(new LiteralControl("<br/>"));

                cbUseOr = new CheckBox();
                cbUseOr.ID = "cbUseOr";
                cbUseOr.Text = SPUtility.GetLocalizedString("$Resources:WPEUseOr", "Examples.CAMLFilter", locale);
                cbUseOr.CssClass = "UserInput";
                ptFilters.Controls.Add(cbUseOr);

                pFilters.Controls.Add(ptFilters);

                phFilterControls.Controls.Add(pFilters);


                // Название фильтра
                pFilterName = new Panel();
                pFilterName.CssClass = "UserSectionHead";

                lFilterName = new Label();
                lFilterName.ID = "lFilterName";
                pFilterName.Controls.Add(lFilterName);

                lChanged = new Label();
                lChanged.ID = "lChanged";
                // Red asterisk shown by the client changeFilter when an existing filter is edited,
                // and hidden again by pageLoad after every load.
                lChanged.Text = "<font color='red'>*</font>";
                pFilterName.Controls.Add(lChanged);

                phFilterControls.Controls.Add(pFilterName);


                // Панель свойств фильтра
                pFilter = new Panel();
                pFilter.CssClass = "UserSectionBody";

                // Имя поля
                Panel ptFields = new Panel();
                ptFields.CssClass = "UserControlGroup";

                Label lFields = new Label();
                lFields.Text = SPUtility.GetLocalizedString("$Resources:WPEFieldName", "Examples.CAMLFilter", locale) + "<br/>";
                ptFields.Controls.Add(lFields);

                ddlFields = new DropDownList();
                ddlFields.ID = "ddlFields";
                ddlFields.CssClass = "UserInput";
                // changeFilter marks the filter as changed, then redrawFilter recomputes visible
                // panels and hints for the new field type.
                ddlFields.Attributes.Add("onchange", "changeFilter();redrawFilter();");
                ptFields.Controls.Add(ddlFields);

                pFilter.Controls.Add(ptFields);

                
                // Условие фильтра
                Panel ptConditions = new Panel();
                ptConditions.CssClass = "UserControlGroup";

                Label lConditions = new Label();
                lConditions.Text = SPUtility.GetLocalizedString("$Resources:WPECondition", "Examples.CAMLFilter", locale) + "<br/>";
                ptConditions.Controls.Add(lConditions);

                ddlConditions = new DropDownList();
                ddlConditions.ID = "ddlConditions";
                ddlConditions.CssClass = "UserInput";
                ddlConditions.Attributes.Add("onchange", "changeFilter();redrawFilter();");
                ptConditions.Controls.Add(ddlConditions);

                ptConditions.Controls.Add(new LiteralControl("<br/>"));

                lCondHint = new Label();
                lCondHint.ID = "lCondHint";
                // Filled on the client with the single-value or multi-value hint for the chosen
                // condition.
                lCondHint.Font.Size = FontUnit.XXSmall;
                ptConditions.Controls.Add(lCondHint);
                
                pFilter.Controls.Add(ptConditions);


                // Значения источников
                pValueSources = new Panel();
                pValueSources.CssClass = "UserControlGroup";

                Label lValueSources = new Label();
                lValueSources.Text = SPUtility.GetLocalizedString("$Resources:WPEValueSource", "Examples.CAMLFilter", locale) + "<br/>";
                pValueSources.Controls.Add(lValueSources);

                ddlValueSources = new DropDownList();
                ddlValueSources.ID = "ddlValueSources";
                ddlValueSources.CssClass = "UserInput";
                ddlValueSources.Attributes.Add("onchange", "changeFilter();redrawFilter();");
                pValueSources.Controls.Add(ddlValueSources);

                pValueSources.Controls.Add(new LiteralControl("<br/>"));
                lVSHint = new Label();
                lVSHint.ID = "lVSHint";
                lVSHint.Font.Size = FontUnit.XXSmall;
                pValueSources.Controls.Add(lVSHint);

                pFilter.Controls.Add(pValueSources);


                // Значение фильтра
                pValue = new Panel();
                pValue.CssClass = "UserControlGroup";

                Label lValue = new Label();
                lValue.Text = SPUtility.GetLocalizedString("$Resources:WPEValue", "Examples.CAMLFilter", locale) + "<br/>";
                pValue.Controls.Add(lValue);

                tbValue = new TextBox();
                tbValue.ID = "tbValue";
                tbValue.Columns = 50;
                tbValue.CssClass = "UserInput";
                tbValue.Attributes.Add("onchange", "changeFilter();");
                pValue.Controls.Add(tbValue);

                pFilter.Controls.Add(pValue);


                // Парсить ли значения по ID lookup-значений
                pUseLookupId = new Panel();
                pUseLookupId.CssClass = "UserControlGroup";

                cbUseLookupId = new CheckBox();
                cbUseLookupId.ID = "cbUseLookupId";
                cbUseLookupId.Text = SPUtility.GetLocalizedString("$Resources:WPEUseLookupId", "Examples.CAMLFilter", locale);
                cbUseLookupId.CssClass = "UserInput";
                // InputAttributes puts onclick on the input element itself, not on the span that
                // wraps a CheckBox.
                cbUseLookupId.InputAttributes.Add("onclick", "changeFilter();");
                pUseLookupId.Controls.Add(cbUseLookupId);

                pFilter.Controls.Add(pUseLookupId);


                // Учитывать ли время для полей DateTime
                pIncludeTimeValue = new Panel();
                pIncludeTimeValue.CssClass = "UserControlGroup";

                cbIncludeTimeValue = new CheckBox();
                cbIncludeTimeValue.ID = "cbIncludeTimeValue";
                cbIncludeTimeValue.Text = SPUtility.GetLocalizedString("$Resources:WPEIncludeTimeValue", "Examples.CAMLFilter", locale);
                cbIncludeTimeValue.CssClass = "UserInput";
                cbIncludeTimeValue.InputAttributes.Add("onclick", "changeFilter();");
                pIncludeTimeValue.Controls.Add(cbIncludeTimeValue);

                pFilter.Controls.Add(pIncludeTimeValue);


                // Разрешать ли пустое значение (например, для полей с фиксированным набором значений)
                pAllowEmptyValue = new Panel();
                pAllowEmptyValue.CssClass = "UserControlGroup";

                cbAllowEmptyValue = new CheckBox();
                cbAllowEmptyValue.ID = "cbAllowEmptyValue";
                cbAllowEmptyValue.Text = SPUtility.GetLocalizedString("$Resources:WPEAllowEmptyValue", "Examples.CAMLFilter", locale);
                cbAllowEmptyValue.CssClass = "UserInput";
                cbAllowEmptyValue.InputAttributes.Add("onclick", "changeFilter();");
                pAllowEmptyValue.Controls.Add(cbAllowEmptyValue);

                pFilter.Controls.Add(pAllowEmptyValue);


                // Является ли значение-строка мультизначением
                pIsMulti = new Panel();
                pIsMulti.CssClass = "UserControlGroup";

                cbIsMulti = new CheckBox();
                cbIsMulti.ID = "cbIsMulti";
                cbIsMulti.Text = SPUtility.GetLocalizedString("$Resources:WPEIsMulti", "Examples.CAMLFilter", locale);
                cbIsMulti.CssClass = "UserInput";
                // Besides marking a change, redrawing is needed here because the condition hint
                // and the default delimiter depend on this checkbox.
                cbIsMulti.InputAttributes.Add("onclick", "changeFilter();redrawFilter();");
                pIsMulti.Controls.Add(cbIsMulti);
                pIsMulti.Controls.Add(new LiteralControl("&nbsp;"));

                // When multi is checked and this box is empty, redrawFilter fills in
                // Filter.DefaultDelimiter.
                tbDelimiter = new TextBox();
                tbDelimiter.ID = "tbDelimiter";
                tbDelimiter.Columns = 5;
                tbDelimiter.CssClass = "UserInput";
                tbDelimiter.Attributes.Add("onchange", "changeFilter();");
                pIsMulti.Controls.Add(tbDelimiter);

                pFilter.Controls.Add(pIsMulti);


                // Готовое CAML-выражение
                pCAML = new Panel();
                pCAML.CssClass = "UserControlGroup";

                Label lCAML = new Label();
                lCAML.Text = SPUtility.GetLocalizedString("$Resources:WPECAML", "Examples.CAMLFilter", locale) + "<br/>";
                pCAML.Controls.Add(lCAML);

                tbCAML = new TextBox();
                tbCAML.ID = "tbCAML";
                tbCAML.TextMode = TextBoxMode.MultiLine;
                tbCAML.Columns = 50;
                tbCAML.Rows = 5;
                tbCAML.CssClass = "UserInput";
                tbCAML.Attributes.Add("onchange", "changeFilter();");
                pCAML.Controls.Add(tbCAML);

                Label lHintCAML = new Label();
                lHintCAML.Text = "<br/>" + SPUtility.GetLocalizedString("$Resources:WPEHintCAML", "Examples.CAMLFilter", locale);
                lHintCAML.Font.Size = FontUnit.XXSmall;
                pCAML.Controls.Add(lHintCAML);
            
                pFilter.Controls.Add(pCAML);


                // Активен ли фильтр
                Panel pIsActive = new Panel();
                pIsActive.CssClass = "UserControlGroup";

                cbIsActive = new CheckBox();
                cbIsActive.ID = "cbIsActive";
                cbIsActive.Text = SPUtility.GetLocalizedString("$Resources:WPEIsActive", "Examples.CAMLFilter", locale);
                cbIsActive.CssClass = "UserInput";
                cbIsActive.InputAttributes.Add("onclick", "changeFilter();");
                pIsActive.Controls.Add(cbIsActive);

                pFilter.Controls.Add(pIsActive);

                        
                // Кнопка управления фильтром
                Panel pAddFilter = new Panel();
                pAddFilter.CssClass = "UserControlGroup";

                Table tControlFilter = new Table();
                tControlFilter.CellPadding = 0;
                tControlFilter.CellSpacing = 0;
                TableRow trControlFilter = new TableRow();
                TableCell tdControlFilter = new TableCell();
                TableCell tdProgress = new TableCell();

                trControlFilter.Cells.Add(tdControlFilter);
                trControlFilter.Cells.Add(tdProgress);

                tControlFilter.Rows.Add(trControlFilter);


                btnAddFilter = new Button();
                btnAddFilter.ID = "btnAddFilter";
                btnAddFilter.Width = Unit.Pixel(80);
                btnAddFilter.Text = SPUtility.GetLocalizedString("$Resources:WPEAddFilter", "Examples.CAMLFilter", locale);
                btnAddFilter.CssClass = "UserButton";
                btnAddFilter.Click += new EventHandler(btnAddFilter_Click);
                // confirmSave asks only when an existing filter is selected. Adding from the "new
                // filter" entry posts back without a prompt.
                btnAddFilter.OnClientClick = "return confirmSave();";

                btnDeleteFilter = new Button();
                btnDeleteFilter.ID = "btnDeleteFilter";
                btnDeleteFilter.Width = Unit.Pixel(80);
                btnDeleteFilter.Text = SPUtility.GetLocalizedString("$Resources:WPEDeleteFilter", "Examples.CAMLFilter", locale);
                btnDeleteFilter.CssClass = "UserButton";
                btnDeleteFilter.Click += new EventHandler(btnDeleteFilter_Click);
                // confirmDelete returns false for the "new filter" entry, so no delete postback is
                // sent for it.
                btnDeleteFilter.OnClientClick = "return confirmDelete();";

                tdControlFilter.Controls.Add(btnAddFilter);
                tdControlFilter.Controls.Add(new LiteralControl("&nbsp;"));
                tdControlFilter.Controls.Add(btnDeleteFilter);
                tdControlFilter.Controls.Add(new LiteralControl("&nbsp;"));

                UpdateProgress upProgress = new UpdateProgress();
                // Shows the localized wait text while the UpdatePanel's asynchronous postback
                // runs.
                upProgress.AssociatedUpdatePanelID = UpdatePanel_ID;
                // ProgressTemplate (at the end of this class) renders only that text, and nothing
                // when it is empty.
                upProgress.ProgressTemplate = new ProgressTemplate(SPUtility.GetLocalizedString("$Resources:WPEWait", "Examples.CAMLFilter", locale));
               
                tdProgress.Controls.Add(upProgress);

                pAddFilter.Controls.Add(tControlFilter);

                pFilter.Controls.Add(pAddFilter);

                // Ошибки
                Panel pErrors = new Panel();
                pErrors.CssClass = "UserControlGroup";

                lErrors = new Label();
                // Placed inside pFilter, so errors are visible only while a filter is selected.
                lErrors.ID = "lError";

                pErrors.Controls.Add(lErrors);

                pFilter.Controls.Add(pErrors);

                // Панель свойств фильтра - завершение
                phFilterControls.Controls.Add(pFilter);

                // Everything for filter editing sits under phFilterControls, so OnPreRender can
                // hide it in one step when no list view is connected.
                upWork.ContentTemplateContainer.Controls.Add(phFilterControls);
                

                // Разделитель
                Panel pDotLine = new Panel();
                pDotLine.CssClass = "UserDottedLine";
                pDotLine.Width = Unit.Percentage(100);
                upWork.ContentTemplateContainer.Controls.Add(pDotLine);


                // Отладка
                Panel pInfo = new Panel();
                pInfo.CssClass = "UserSectionBody";

                cbInfo = new CheckBox();
                cbInfo.ID = "cbInfo";
                cbInfo.Text = SPUtility.GetLocalizedString("$Resources:WPEInfo", "Examples.CAMLFilter", locale);
                cbInfo.CssClass = "UserInput";

                pInfo.Controls.Add(cbInfo);
                upWork.ContentTemplateContainer.Controls.Add(pInfo);


                Panel pDebug = new Panel();
                pDebug.CssClass = "UserSectionBody";

                cbDebug = new CheckBox();
                cbDebug.ID = "cbDebug";
                cbDebug.Text = SPUtility.GetLocalizedString("$Resources:WPEDebug", "Examples.CAMLFilter", locale);
                cbDebug.CssClass = "UserInput";

                pDebug.Controls.Add(cbDebug);
                upWork.ContentTemplateContainer.Controls.Add(pDebug);

                
                // Добавляем UpdatePanel на страницу
                this.Controls.Add(upWork);

                #endregion

                // Для работы postback-а загружаем Фильтры из ViewState
                loadFiltersFromViewState();

                #region Добавление скриптов
                
                // The script below refers to controls by ClientID. It must be built after every
                // control above has been added to the tree.
                ClientScriptManager cs = Page.ClientScript;
                Type csType = GetType();

                // Подсказки для источников значений
                string VSHints = String.Format(@"
var VSHints = {{
    '{0}' : '{1}', 
    '{2}' : '{3}',
    '{4}' : '{5}',
    '{6}' : '{7}',
    '{8}' : '{9}'
}};",
                    (Int32)ValueSource.Constant, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPEVSHintConstant", "Examples.CAMLFilter", locale)),
                    (Int32)ValueSource.Request, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPEVSHintRequest", "Examples.CAMLFilter", locale)),
                    (Int32)ValueSource.URL, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPEVSHintURL", "Examples.CAMLFilter", locale)),
                    (Int32)ValueSource.Form, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPEVSHintForm", "Examples.CAMLFilter", locale)),
                    (Int32)ValueSource.Cookie, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPEVSHintCookie", "Examples.CAMLFilter", locale)));

                // Подсказки для условий
                string CondHints = String.Format(@"
var CondHints = {{
    '{0}' : ['{1}', '{2}'], 
    '{3}' : ['{4}', '{5}'],
    '{6}' : ['{7}', ''],
    '{8}' : ['{9}', ''],
    '{10}' : ['{11}', ''],
    '{12}' : ['{13}', ''],
    '{14}' : ['{15}', ''],
    '{16}' : ['{17}', ''],
    '{18}' : ['{19}', '{20}'],
    '{21}' : ['{22}', '{23}'],
    '{24}' : ['{25}', ''],
    '{26}' : ['{27}', '{28}'],
    '{29}' : ['{30}', '{31}'],
    '{32}' : ['{33}', ''],
    '{34}' : ['{35}', ''],
    '{36}' : ['{37}', ''],
    '{38}' : ['{39}', ''],
    '{40}' : ['{41}', '']
}};",
                    (Int32)Condition.Eq, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintEq", "Examples.CAMLFilter", locale)), JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondMultiHintEq", "Examples.CAMLFilter", locale)),
                    (Int32)Condition.Neq, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintNeq", "Examples.CAMLFilter", locale)), JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondMultiHintNeq", "Examples.CAMLFilter", locale)),
                    (Int32)Condition.Gt, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintGt", "Examples.CAMLFilter", locale)),
                    (Int32)Condition.Geq, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintGeq", "Examples.CAMLFilter", locale)),
                    (Int32)Condition.Lt, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintLt", "Examples.CAMLFilter", locale)), 
                    (Int32)Condition.Leq, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintLeq", "Examples.CAMLFilter", locale)),
                    (Int32)Condition.IsNull, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintIsNull", "Examples.CAMLFilter", locale)),
                    (Int32)Condition.IsNotNull, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintIsNotNull", "Examples.CAMLFilter", locale)),
                    (Int32)Condition.BeginsWith, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintBeginsWith", "Examples.CAMLFilter", locale)), JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondMultiHintBeginsWith", "Examples.CAMLFilter", locale)),
                    (Int32)Condition.Contains, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintContains", "Examples.CAMLFilter", locale)), JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondMultiHintContains", "Examples.CAMLFilter", locale)),
                    (Int32)Condition.In, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintIn", "Examples.CAMLFilter", locale)),
                    (Int32)Condition.Includes, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintIncludes", "Examples.CAMLFilter", locale)), JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondMultiHintIncludes", "Examples.CAMLFilter", locale)),
                    (Int32)Condition.NotIncludes, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintNotIncludes", "Examples.CAMLFilter", locale)), JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondMultiHintNotIncludes", "Examples.CAMLFilter", locale)),
                    (Int32)Condition.AllIncludes, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintAllIncludes", "Examples.CAMLFilter", locale)),
                    (Int32)Condition.AllNotIncludes, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintAllNotIncludes", "Examples.CAMLFilter", locale)),
                    (Int32)Condition.Between, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintBetweens", "Examples.CAMLFilter", locale)),
                    (Int32)Condition.NotBetween, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintNotBetweens", "Examples.CAMLFilter", locale)),
                    (Int32)Condition.CAML, JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPECondHintCAML", "Examples.CAMLFilter", locale)));



                // VSHints maps each ValueSource number to its hint. CondHints maps each Condition
                // number to a pair: the single-value hint, then the multi-value hint. An empty
                // second entry makes redrawFilter fall back to the first. The key check registers
                // the block once per page for this type.
                if (!cs.IsClientScriptBlockRegistered(csType, "CAMLFilterScripts"))
                {
                    // String.Format fills {0}–{15} with client IDs, {16} with the default
                    // delimiter, {17}–{19} with confirmation texts and {20}–{21} with the two hint
                    // tables. Doubled braces become single ones in the emitted JavaScript. The
                    // case labels and SPFieldType names are spliced in by concatenation before
                    // formatting, so the switch compares option values with enum integers and the
                    // field type with enum names.
                    cs.RegisterClientScriptBlock(csType,
                        "CAMLFilterScripts",

String.Format(@"
<script type='text/javascript'>

var lbFilters;
var ddlFields;
var ddlConditions;
var ddlSources;
var pValue;
var pAllowEmptyValue;
var pIsMulti;
var pIncludeTimeValue;
var pCAML;
var cbIsMulti;
var tbDelimiter;
var lVSHint;
var lCondHint;
var lChanged;

var idxCurrentFilter;
var filterChanged;

// Имплементация format для строк
String.prototype.format = function () {{
    var args = arguments;
    return this.replace(/\{{\{{|\}}\}}|\{{(\d+)\}}/g, function (m, n) {{
        if (m == '{{{{') {{ return '{{'; }}
        if (m == '}}}}') {{ return '}}'; }}
        return args[n];
    }});
    
}};


// Перерисовка объектов при смене параметров
function redrawFilter()
{{
    lbFilters = document.getElementById('{0}');
    ddlFields = document.getElementById('{1}');
    ddlConditions = document.getElementById('{2}');
    ddlSources = document.getElementById('{3}');
    pValue = document.getElementById('{4}');
    pUseLookupId = document.getElementById('{5}');
    pIncludeTimeValue = document.getElementById('{6}');
    pAllowEmptyValue = document.getElementById('{7}');
    pIsMulti = document.getElementById('{8}');
    pCAML = document.getElementById('{9}');
    cbIsMulti = document.getElementById('{10}');
    tbDelimiter = document.getElementById('{11}');
    lVSHint = document.getElementById('{12}');
    lCondHint = document.getElementById('{13}');
  
  
    if (ddlConditions.selectedIndex != -1 && ddlSources.selectedIndex != -1) 
    {{

        // Прячем настройки значения в зависимости от типа фильтра
        pValue.style.display = '';
        switch (ddlConditions.options[ddlConditions.selectedIndex].value)
        {{

            case '" + (Int32)Condition.IsNull + @"':
            case '" + (Int32)Condition.IsNotNull + @"':
                pValue.style.display = (ddlSources.options[ddlSources.selectedIndex].value == '" + (Int32)ValueSource.Constant + @"') ? 'none' : '';
                pAllowEmptyValue.style.display = 'none';
                pIsMulti.style.display = 'none';
                pUseLookupId.style.display = 'none';
                pCAML.style.display = 'none';
                break;

            case '" + (Int32)Condition.Gt + @"':
            case '" + (Int32)Condition.Geq + @"':
            case '" + (Int32)Condition.Lt + @"':
            case '" + (Int32)Condition.Leq + @"':
                pAllowEmptyValue.style.display = '';
                pIsMulti.style.display = 'none';
                pUseLookupId.style.display = '';
                pCAML.style.display = 'none';
                break;

            case '" + (Int32)Condition.Between + @"':
            case '" + (Int32)Condition.NotBetween + @"':
            case '" + (Int32)Condition.In + @"':
            case '" + (Int32)Condition.AllIncludes + @"':
            case '" + (Int32)Condition.AllNotIncludes + @"':
                pAllowEmptyValue.style.display = 'none';
                pIsMulti.style.display = '';
                cbIsMulti.checked = true;
                pUseLookupId.style.display = '';
                pCAML.style.display = 'none';
                break;

            case '" + (Int32)Condition.CAML + @"':
                pAllowEmptyValue.style.display = '';
                pIsMulti.style.display = '';
                pUseLookupId.style.display = 'none';
                pCAML.style.display = '';
                break;

            default:
                pAllowEmptyValue.style.display = '';
                pIsMulti.style.display = '';
                pUseLookupId.style.display = '';
                pCAML.style.display = 'none';
        }}

        // Здесь дополнительно уберем контролы в зависимости от типа значений
        var fType = (ddlFields.selectedIndex != -1) ? ddlFields.options[ddlFields.selectedIndex].value.split('|')[1] : '';

        if (fType != '" + SPFieldType.Lookup + @"' && fType != '" + SPFieldType.User + @"')
                pUseLookupId.style.display = 'none';

        pIncludeTimeValue.style.display = (fType != '" + SPFieldType.DateTime + @"') ? 'none' : '';

        // Если указали мультизначения, заполним пустой разделитель
        if (cbIsMulti.checked && tbDelimiter.value.length == 0)
            tbDelimiter.value = '{16}';

        // Выдадим подсказку по источникам значений
        lVSHint.innerText = VSHints[ddlSources.options[ddlSources.selectedIndex].value];

        // Выдадим подсказку по условию
        lCondHint.innerText =  CondHints[ddlConditions.options[ddlConditions.selectedIndex].value][(cbIsMulti.checked &&  CondHints[ddlConditions.options[ddlConditions.selectedIndex].value][1]!= '') ? 1 : 0];

    }}

}}


// Обработчик lbFilters
function filterPostback()
{{
    lbFilters = document.getElementById('{0}');

    if (confirmChange()) {{
        idxCurrentFilter =  lbFilters.selectedIndex; 
        __doPostBack(lbFilters.name,'');
    }}
    else 
    {{ 
        lbFilters.selectedIndex = idxCurrentFilter; 
    }}
}}

function changeFilter()
{{
    lbFilters = document.getElementById('{0}');
    lChanged = document.getElementById('{14}');
    btnSaveFilter = document.getElementById('{15}');

    if (lbFilters.selectedIndex != -1 && lbFilters.options[lbFilters.selectedIndex].value != '')
    {{
        lChanged.style.display = '';
        btnSaveFilter.disabled = false;
        filterChanged = true;
    }}
}}


// Запрос на сохранение фильтра
function confirmSave()
{{
    lbFilters = document.getElementById('{0}');

    if (lbFilters.selectedIndex != -1 && lbFilters.options[lbFilters.selectedIndex].value != '')
        return confirm('{17}'.format(lbFilters.options[lbFilters.selectedIndex].text));
    else
        return true;
}}
// Запрос на удаление фильтра
function confirmDelete()
{{
    lbFilters = document.getElementById('{0}');

    if (lbFilters.selectedIndex != -1 && lbFilters.options[lbFilters.selectedIndex].value != '')
        return confirm('{18}'.format(lbFilters.options[lbFilters.selectedIndex].text));
    else
        return false;
}}

// Запрос на смену фильтра
function confirmChange()
{{
    lbFilters = document.getElementById('{0}');

    if (idxCurrentFilter != -1 && lbFilters.options[idxCurrentFilter].value != '' && filterChanged)
        return confirm('{19}'.format(lbFilters.options[idxCurrentFilter].text));
    else
        return true;
}}

// Перерисовка объектов при postback-ах
function pageLoad(){{

    lbFilters = document.getElementById('{0}');
    lChanged = document.getElementById('{14}');
    btnSaveFilter = document.getElementById('{15}');

    // Сбрасываем признак изменения
    if (lChanged != null) lChanged.style.display = 'none';
    if (btnSaveFilter != null) btnSaveFilter.disabled = (lbFilters.selectedIndex != -1 && lbFilters.options[lbFilters.selectedIndex].value != '');

    idxCurrentFilter = lbFilters.selectedIndex;
    filterChanged = false;

    redrawFilter();
}}

// Строки с подсказками для источников значений
{20}

// Строки с подсказками для условий
{21}


</script>",

                    lbFilters.ClientID, ddlFields.ClientID, ddlConditions.ClientID, ddlValueSources.ClientID,
                    pValue.ClientID, pUseLookupId.ClientID, pIncludeTimeValue.ClientID, pAllowEmptyValue.ClientID, pIsMulti.ClientID, pCAML.ClientID,
                    cbIsMulti.ClientID, tbDelimiter.ClientID, lVSHint.ClientID, lCondHint.ClientID,
                    lChanged.ClientID, btnAddFilter.ClientID, JSEncodeValue(Filter.DefaultDelimiter), JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPEQSaveFilter", "Examples.CAMLFilter", locale)),
                    JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPEQDeleteFilter", "Examples.CAMLFilter", locale)), JSEncodeValue(SPUtility.GetLocalizedString("$Resources:WPEQChangeFilter", "Examples.CAMLFilter", locale)),VSHints, CondHints));
                }
                #endregion
            }
            catch (Exception e)
            {
                // Выводим ошибку с локализацией
                Controls.Add(new LiteralControl( String.Format(SPUtility.GetLocalizedString("$Resources:ErrorPrompt", "Examples.CAMLFilter", locale), e.Message) + "<br/>"));
            }
        }


        // Обработчик выбора фильтра
        private void lbFilters_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Runs after filterPostback's postback, and is also called directly by the delete and
            // move handlers with null arguments.
            lErrors.Text = String.Empty;

            // Если выбран фильтр
            if (lbFilters.SelectedItem != null)
            {
                 // Если у фильтра есть ID (созданный фильтр)
                if (!String.IsNullOrEmpty(lbFilters.SelectedValue))
                {
                    // The item value is the index into filters, not the list box position.
                    // Position 3, for example, carries "2".
                    int idx = Int32.Parse(lbFilters.SelectedValue);

                    // Проверим соответствие поля
                    loadFiltersFromViewState();

                    // Rebuilds the "InternalName|type" key used by ddlFields. If the list no
                    // longer has that field, an error is shown and the field selection is left as
                    // it was.
                    String val = String.Format("{0}|{1}", filters[idx].FieldName, filters[idx].FieldType);

                    if (ddlFields.Items.FindByValue(val) == null)
                        lErrors.Text += String.Format(SPUtility.GetLocalizedString("$Resources:ErrBadFilterColumn", "Examples.CAMLFilter", locale), filters[idx].FieldName, filters[idx].FieldType) + " ";
                    else
                        ddlFields.SelectedValue = val;

                    // Condition and source are stored as their enum integers, which match the
                    // drop-down values built in OnPreRender.
                    ddlConditions.SelectedValue = ((Int32)filters[idx].Condition).ToString();
                    ddlValueSources.SelectedValue = ((Int32)filters[idx].Source).ToString();
                    tbValue.Text = filters[idx].Value;
                    cbUseLookupId.Checked = filters[idx].UseLookupId;
                    cbIncludeTimeValue.Checked = filters[idx].IncludeTimeValue;
                    cbIsMulti.Checked = filters[idx].IsMulti;
                    tbDelimiter.Text = filters[idx].Delimiter;
                    cbAllowEmptyValue.Checked = filters[idx].AllowEmptyValue;
                    cbIsActive.Checked = filters[idx].IsActive;
                    tbCAML.Text = filters[idx].CAML;
                }
                // Если добавление нового фильтра
                else
                {

                    // For a new filter, only the active flag is reset. The other controls keep
                    // whatever they last showed.
                    cbIsActive.Checked = true;
                }
            }
        }


        // Добавление фильтра
        private void btnAddFilter_Click(object sender, EventArgs e)
        {
            // Checks add messages to lErrors. The filter is stored only if the text is still empty
            // at the end.
            lErrors.Text = string.Empty;

            // Если BETWEEN, проверим, что выбран чекбокс "multi"
            Condition cd = (Condition)Int32.Parse(ddlConditions.SelectedValue);
            ValueSource vs = (ValueSource)Int32.Parse(ddlValueSources.SelectedValue);

            // Between and NotBetween need the multi option on.
            if (cd == Condition.Between || cd == Condition.NotBetween)
            {
                if (!cbIsMulti.Checked)
                    lErrors.Text += SPUtility.GetLocalizedString("$Resources:ErrNeedMulti", "Examples.CAMLFilter", locale) + " ";
            }

            // Проверим, что значение задано, если оно требуется
            if (String.IsNullOrEmpty(tbValue.Text))
            {
                // An empty value passes only with a Constant source, when the condition is IsNull
                // or IsNotNull or empty values are allowed. Constant + IsNull passes. Request +
                // IsNull fails. Constant + Eq passes only with cbAllowEmptyValue checked.
                if ((vs != ValueSource.Constant) || (cd != Condition.IsNull && cd != Condition.IsNotNull && !cbAllowEmptyValue.Checked))
                    lErrors.Text += SPUtility.GetLocalizedString("$Resources:ErrNeedValue", "Examples.CAMLFilter", locale) + " ";
            }

            // Если включено мультизначение, проверим, что задан разделитель
            if (cbIsMulti.Checked && String.IsNullOrEmpty(tbDelimiter.Text))
            {
                // A multi value cannot be split without a delimiter, so an empty one is rejected.
                lErrors.Text += SPUtility.GetLocalizedString("$Resources:ErrNeedDelimiter", "Examples.CAMLFilter", locale) + " ";
            }

            // Если нет ошибок, добавим заданный фильтр
            if (String.IsNullOrEmpty(lErrors.Text))
            {
                // Reloads the latest stored list before changing it, so the edit applies to what
                // the previous request saved.
                loadFiltersFromViewState();

                // Field[0] is the internal name and Field[1] the type string, split from the
                // "InternalName|type" value.
                String[] Field = ddlFields.SelectedValue.Split('|');

                // The filter is built from all editor controls, including ones hidden on the
                // client. Hidden options keep whatever value they last held.
                Filter flt = new Filter(Field[0], Field[1], cd, tbValue.Text, vs, cbIsMulti.Checked, tbDelimiter.Text, cbAllowEmptyValue.Checked, cbUseLookupId.Checked, cbIncludeTimeValue.Checked, cbIsActive.Checked, tbCAML.Text);

                // An empty value means the "new filter" entry, so the filter is appended.
                // Otherwise the value is the index whose filter is replaced.
                if (String.IsNullOrEmpty(lbFilters.SelectedValue))
                {
                    if (filters == null)
                        filters = new List<Filter>();
                    // The new filter lands at the end. The selection stays on position 0, so the
                    // editor is ready for another new filter after OnPreRender redraws the list.
                    filters.Add(flt);
                }
                else
                    filters[Int32.Parse(lbFilters.SelectedValue)] = flt;

                // Saved immediately. OnPreRender on this same request rebuilds the list box,
                // showing the new or renamed title.
                saveFiltersToViewState();

            }
        }


        // Удаление фильтра
        private void btnDeleteFilter_Click(object sender, EventArgs e)
        {
            // For the "new filter" entry nothing happens except clearing the errors.
            lErrors.Text = string.Empty;

            if (!String.IsNullOrEmpty(lbFilters.SelectedValue))
            {
                loadFiltersFromViewState();

                // The selected value is the index of the filter to remove. The list box items are
                // rebuilt later, in OnPreRender.
                filters.RemoveAt(Int32.Parse(lbFilters.SelectedValue));

                saveFiltersToViewState();
                // The selection moves to the previous position, which still names a valid filter
                // after removal. Deleting filter 2 at position 3 selects position 2 with value
                // "1". Deleting filter 0 at position 1 selects the "new filter" entry.
                lbFilters.SelectedIndex -= 1;
                // Loads the newly selected filter into the controls, or resets only the active
                // flag for the "new filter" entry.
                lbFilters_SelectedIndexChanged(null, null);
            }
        }

        
        // Перенос фильтра выше
        private void btnUp_Click(object sender, EventArgs e)
        {
            if (!String.IsNullOrEmpty(lbFilters.SelectedValue))
            {
                // This is the filter index, which is one less than the list box position.
                int idx = Int32.Parse(lbFilters.SelectedValue);

                // Index 0 is already first, so nothing moves.
                if (idx > 0)
                {
                    loadFiltersFromViewState();

                    // Swaps the filter with the one above it.
                    Filter up = filters[idx - 1];

                    filters[idx-1] = filters[idx];
                    filters[idx] = up;

                    saveFiltersToViewState();

                    // The selection follows the moved filter. Index 2 at position 3 becomes index
                    // 1, and position 2 now carries "1" and that filter.
                    lbFilters.SelectedIndex -= 1;
                    lbFilters_SelectedIndexChanged(null, null);
                }
            }
        }


        // Перенос фильтра ниже
        private void btnDown_Click(object sender, EventArgs e)
        {
            if (!String.IsNullOrEmpty(lbFilters.SelectedValue))
            {
                int idx = Int32.Parse(lbFilters.SelectedValue);

                // The bound is checked against the filters field as it stands before the reload
                // below.
                if (idx < filters.Count - 1)
                {
                    loadFiltersFromViewState();

                    Filter down = filters[idx + 1];

                    filters[idx + 1] = filters[idx];
                    filters[idx] = down;

                    saveFiltersToViewState();

                    // The selection follows the moved filter one position down, and the handler
                    // reloads its properties into the controls.
                    lbFilters.SelectedIndex += 1;
                    lbFilters_SelectedIndexChanged(null, null);
                }
            }
        }



        /*  ***
            *** Методы класса EditorPart
            ***
        */


        // Методы класса EditorPart
        public override void SyncChanges()
        {
            // Убедимся, что контролы созданы
            EnsureChildControls();

            // Загрузим параметры WebPart
            if (cbDebug != null)
                cbDebug.Checked = camlFilter.ShowDebug;

            // The null tests cover the case where CreateChildControls failed before creating these
            // checkboxes.
            if (cbInfo != null)
                cbInfo.Checked = camlFilter.ShowInfo;

            if (cbUseOr != null)
                cbUseOr.Checked = camlFilter.UseOrConnections;

            // Takes the web part's list as the working copy and stores it in ViewState, so later
            // postbacks work from it.
            this.filters = camlFilter.Filters;

            saveFiltersToViewState();
        }

        // Методы класса EditorPart
        public override Boolean ApplyChanges()
        {
            // Убедимся, что контролы созданы
            EnsureChildControls();

            // Поскольку пользователь мог не добавить перегруженный фильтр, тогда загрузим его из ViewState
            loadFiltersFromViewState();

            // Сохраним параметры WebPart
            if (cbDebug != null)
                camlFilter.ShowDebug = cbDebug.Checked;

            // Like SyncChanges, each checkbox is copied only if it was created.
            if (cbInfo != null)
                camlFilter.ShowInfo = cbInfo.Checked;

            if (cbUseOr != null)
                camlFilter.UseOrConnections = cbUseOr.Checked;

            // Whatever is in the working list is saved, including filters that were added but not
            // yet applied earlier.
            camlFilter.Filters = filters;
            // An empty hidden field, for example when no list view was connected during
            // OnPreRender, is saved as Guid.Empty.
            camlFilter.ListId = String.IsNullOrEmpty(hfListId.Value) ? Guid.Empty : new Guid(hfListId.Value);

            // Always reports success, since no check in this method can fail.
            return true;
        }


        // Загрузка фильтров из ViewState
        private void loadFiltersFromViewState()
        {
            // When the key is absent, filters keeps its current value, initially an empty list.
            // The as cast gives null for an entry of another type, which is why OnPreRender and
            // btnAddFilter_Click test filters for null.
            if (ViewState[VS_Filters] != null)
                filters = ViewState[VS_Filters] as List<Filter>;
        }

        // Сохранение фильтров в ViewState
        private void saveFiltersToViewState()
        {
            // Stores the list object itself. The handlers always reload and save around each
            // change.
            ViewState[VS_Filters] = filters;
        }


        // Вспомогательные функции

        // Кодирует значения для включения в JS-скрипт
        private static String JSEncodeValue(String str)
        {
            // Экранируем обратные слэши и кавычки
            string rc = str;

            // Backslashes are escaped before quotes. Otherwise the backslash added for each quote
            // would be doubled again. For example, a'b\c becomes a\'b\\c, which fits inside a
            // single-quoted JavaScript string.
            rc = rc.Replace(@"\", @"\\");
            rc = rc.Replace(@"'", @"\'");

            return rc;
        }

        // Класс для отображения прогресса при postback
        class ProgressTemplate : ITemplate
        {
            /// <summary>
            /// The text is kept as given and rendered as raw markup, with no encoding.
            /// </summary>
            public ProgressTemplate(string displayText)
            {
                DisplayText = displayText;
            }

            /// <summary>
            /// The UpdateProgress calls this to build its content. An empty or null text adds no
            /// control.
            /// </summary>
            public void InstantiateIn(Control container)
            {
                if (!string.IsNullOrEmpty(DisplayText))
                    container.Controls.Add(new LiteralControl(DisplayText));
            }

            /// <summary>
            /// Set by the constructor. It can be changed before the template is instantiated.
            /// </summary>
            public string DisplayText { get; set; }
 
        }

    }
}
