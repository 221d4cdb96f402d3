/*
 * Turns plugin-defined data-group items into the plain definitions and control bindings the host
 * uses. Each PluginMtdItem holds its own list of PluginParamDef, which hides the base Params.
 * GetMtdItems copies the visible parameters into the base list, and GetMtdView builds a ViewState
 * binding entry for each visible parameter. Both read the same PluginMtdItems list, so parameters
 * added or hidden there affect both results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelteTor.DataDef;

namespace PelteTor.Modules.APUSPDAModule
{
    public class PluginBind
    {
        public PluginBind()
        {
            PluginMtdItems = new List<PluginMtdItem>();
        }
        public List<PluginMtdItem> PluginMtdItems { get; set; }

        /// <summary>
        /// 更新資料組定義列表
        /// </summary>
        public List<MtdItem> GetMtdItems()
        {
            // Each item's base-class Params is replaced with its visible plugin parameters. The
            // derived list is left whole, so repeated calls give the same result. The items in
            // PluginMtdItems are changed in place, not copied.
            var items = PluginMtdItems.Select(x =>
            {
                ((MtdItem)x).Params = x.Params.Where(e => e.Visible).Cast<MtdItem.ParamDef>().ToList();
                return x;
            }).ToList();

            return items.Cast<MtdItem>().ToList();
        }


        /// <summary>
        /// 取得控制項名稱
        /// </summary>
        private string GetCtrlName(PluginParamDef pluginParamDef)
        {
            return $"GARVIVEL_{pluginParamDef.Name}";
        }

        /// <summary>
        /// 資料組參數顯示設定
        /// </summary>
        public ViewState GetMtdView()
        {
            ViewState viewState = new ViewState();

            foreach (var item in this.PluginMtdItems)
            {
                // Example: a visible parameter with Type "bool" binds the control's Checked value.
                // Any other type string, including null, binds Text. Hidden parameters get no
                // entry.
                item.Params.ForEach(x =>
                {
                    if (x.Visible)
                    {
                        if (x.Type == "bool")
                        {
                            viewState.BindList.Add(new ViewItem()
                            {
                                name = item.Name,
                                subname = x.Name,
                                ctrlname = x.CtrlName,
                                element = "Checked"
                            });
                        }
                        else
                        {
                            viewState.BindList.Add(new ViewItem()
                            {
                                name = item.Name,
                                subname = x.Name,
                                ctrlname = x.CtrlName,
                                element = "Text"
                            });
                        }
                    }
                });
            }
            return viewState;
        }

        #region -- 內部類 --

        /// <summary>
        /// 資料組項目
        /// </summary>
        public class PluginMtdItem : MtdItem
        {

            private List<PluginParamDef> pluginParams;
            public PluginMtdItem()
            {
                pluginParams = new List<PluginParamDef>();
            }
            /// <summary>
            /// Because of `new`, code that sees the item as MtdItem reads the base Params instead.
            /// That is why GetMtdItems has to fill the base list.
            /// </summary>
            public new List<PluginParamDef> Params { get => pluginParams; set => pluginParams = value; }

            public Func<PluginMtdItem, MtdValue, bool> GetCommand { get; set; }
        }
        /// <summary>
        /// 資料參數
        /// </summary>
        public class PluginParamDef : MtdItem.ParamDef
        {
            public PluginParamDef()
            {
                // With these defaults, a new parameter is visible and editable, so it appears in
                // both GetMtdItems and GetMtdView.
                Sub = -1;
                Visible = true;
                Enable = true;
            }



            private string GetCtrlName(int sub, string name)
            {
                // Example: Sub -1 and Name "Speed" hash "-1Speed". String hash codes can differ
                // between processes on .NET Core. If the hash is int.MinValue, Math.Abs throws
                // OverflowException.
                int hashKey = $"{sub}{name}".GetHashCode();
                return $"GARVIVEL_{Math.Abs(hashKey)}";
            }
            /// <summary>
            /// 取得控制項名稱
            /// </summary>
            public string CtrlName
            {
                get
                {
                    return GetCtrlName(this.Sub, this.Name);
                }
            }

            /// <summary>
            /// 子項
            /// </summary>
            public int Sub { get; set; }
            /// <summary>
            /// 顯示
            /// </summary>
            public bool Visible { get; set; }
            /// <summary>
            /// 可更改
            /// </summary>
            public bool Enable { get; set; }

        }
        #endregion
    }

}
