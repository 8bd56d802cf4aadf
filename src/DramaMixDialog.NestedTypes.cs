/*
 * Nested helpers for the dialog: two value records and a one-way WPF converter that asks the
 * owning dialog for a plan's version label.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using DrawingImage = System.Drawing.Image;
using Forms = System.Windows.Forms;
using System.Windows.Threading;

namespace VideoWorkbench
{
    internal sealed partial class DramaMixDialog : UtilityDialog
    {
        private sealed record PendingStage(Guid RecommendationId, Guid StageId, string Name, string Error, bool HasResponse);

        private sealed class PlanVersionConverter : IValueConverter
        {
            private DramaMixDialog owner;
            public PlanVersionConverter(DramaMixDialog owner) { this.owner = owner; }
            /// <summary>
            /// Any value that is not a DramaMixPlan, null included, becomes an empty string rather
            /// than failing the binding.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) { return value is DramaMixPlan plan ? owner.PlanVersionLabel(plan) : ""; }
            /// <summary>
            /// This throws, so the converter suits only one-way bindings.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Both ids are nullable, so a selection may name no source or plan.
        /// </summary>
        private sealed record WindowSelection(Guid? SourceId, Guid? PlanId, string ProposedName, int Page);
    }
}
