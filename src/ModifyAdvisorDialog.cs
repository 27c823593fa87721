/*
 * Walks the user through up to six yes/no questions, an optional step of two mistake checks, and a
 * result screen built from TaxInvoiceModifyAdvisor.Decide. _stepIndex picks what ShowStep draws:
 * 0–5 index Questions, MistakeStep shows the extra checks, and ResultStep shows the outcome.
 * Answer and SubmitMistake fold each reply into the _answers value and push the previous step and
 * answers onto _history. Back pops one entry to undo a move, and Restart clears everything. Only
 * Pick closes with DialogResult.OK, and only when Result has an Outcome.Code, so a caller should
 * read Result after an OK return.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec
{
    /// <summary>
    /// 질문에 답하며 수정 사유를 고르는 대화상자입니다.
    /// <see cref="TaxInvoiceModifyAdvisor.Decide"/>를 그대로 감쌉니다 — 다이얼로그에는
    /// 판단 규칙이 한 줄도 없습니다.
    ///
    /// 질문은 6개이고, 6번(착오)에는 두 가지 추가 확인(「단순 착오인가」「조사
    /// 고지를 받은 건이 아닌가」)이 붙습니다.
    /// </summary>
    internal sealed class ModifyAdvisorDialog : FitDialogForm
    {
        /// <summary>
        /// Both dates keep only their calendar day (see the constructor) and go unchanged into
        /// every Decide call.
        /// </summary>
        private readonly DateTime _orgDate, _today;
        /// <summary>
        /// Current screen: 0–5 index Questions, 6 is MistakeStep, 7 is ResultStep; starts at 0.
        /// </summary>
        private int _stepIndex;
        /// <summary>
        /// Index order matters: Answer's switch maps 0 to CancelledBeforeDelivery, 1 to Returned, 2
        /// to PriceOnly, 3 to Duplicate, 4 to ExemptAsTaxable and 5 to Mistake, and ShowStep adds
        /// an extra button at 1 and 2.
        /// </summary>
        private static readonly (string Text, string Hint)[] Questions =
        {
            ("물건이 거래처에 넘어가기 전에 계약이 전부 취소됐나요?",
             "세금계산서를 먼저 끊었는데, 물건을 보내기 전에 거래가 없던 일이 된 경우"),
            ("수량이 돌아왔나요(반품)?",
             "보낸 물건의 일부나 전부가 되돌아온 경우"),
            ("수량은 같고 단가만 깎았거나 에누리했나요?",
             "품질 문제·정산 차이로 값을 깎아 주거나 올린 경우"),
            ("같은 거래를 두 번 발행했나요?",
             "같은 거래를 실수로 한 번 더 발행한 경우"),
            ("면세 농산물을 과세 세금계산서로 냈나요?",
             "계산서(면세)로 내야 할 것을 세금계산서(과세)로 발행한 경우"),
            ("잘못 적었나요(금액·품목·작성일자·세율)?",
             "공급가액·세액·품목·작성일자·세율 등을 잘못 적은 경우"),
        };
        /// <summary>
        /// Both values are at least Questions.Length, which ShowStep's first test relies on to tell
        /// question screens from these two.
        /// </summary>
        private const int MistakeStep = 6;
        private const int ResultStep = 7;
        /// <summary>
        /// Set by Finish or SubmitMistake and cleared by Back and Restart; null until the first
        /// result is reached.
        /// </summary>
        public TaxInvoiceModifyAdvisor.Result Result { get; private set; }

        private readonly Label
            _step = new() { AutoSize = true, ForeColor = UiTheme.TextMuted },
            _question = new() { AutoSize = true, MaximumSize = new Size(640, 0),
                                Font = new Font("맑은 고딕", 13f, FontStyle.Bold) },
            _hint = new() { AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = UiTheme.TextSecondary,
                            Font = new Font("맑은 고딕", 10f) };
        /// <summary>
        /// Holds the two radio buttons and the checkbox; ShowStep makes it visible only on
        /// MistakeStep.
        /// </summary>
        private readonly FlowLayoutPanel _extra = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown,
                                                          WrapContents = false };
        /// <summary>
        /// Emptied and refilled on every ShowStep call, so buttons never pile up across screens.
        /// </summary>
        private readonly FlowLayoutPanel _buttons = new() { AutoSize = true, WrapContents = true };
        /// <summary>
        /// Neither radio starts checked, and in that case SubmitMistake receives null for
        /// SimpleError.
        /// </summary>
        private readonly RadioButton
            _simple = new() { Text = "단순히 잘못 적은 것 (착오 — 금액·날짜·품목을 잘못 입력)", AutoSize = true },
            _nonSimple = new() { Text = "거래 조건 판단이 달랐던 것 (착오 외)", AutoSize = true };
        private readonly CheckBox _noInvestigation = new()
        {
            Text = "세무조사 통지·과세자료 해명안내 통지를 받았거나 세무공무원의 확인이 시작된 건이 아닙니다",
            AutoSize = true, MaximumSize = new Size(640, 0),
        };
        /// <summary>
        /// Carries either the result text or the red NeedMore warning; ShowStep blanks it and
        /// resets its colour on every screen.
        /// </summary>
        private readonly Label _message = new() { AutoSize = true, MaximumSize = new Size(640, 0),
                                                  Font = new Font("맑은 고딕", 10f) };

        /// <summary>
        /// Each entry is the step and answers from just before a move. _answers is replaced through
        /// with expressions and never changed in place, so stored snapshots keep their values.
        /// </summary>
        private readonly System.Collections.Generic.Stack<(int Step, TaxInvoiceModifyAdvisor.Answers Answers)>
            _history = new();
        private TaxInvoiceModifyAdvisor.Answers _answers = new();

        public ModifyAdvisorDialog(DateTime orgWriteDate, DateTime today)
        {
            // .Date drops the time of day, so Decide works with calendar days only.
            _orgDate = orgWriteDate.Date;
            _today = today.Date;
            Text = "수정 사유 선택 도우미";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(720, 460);
            Font = UiHelpers.BaseFont;
            BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;

            var root = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Padding = new Padding(18), AutoScroll = true,
            };
            _extra.Controls.AddRange(new Control[] { _simple, _nonSimple, _noInvestigation });
            _question.Margin = new Padding(0, 6, 0, 4);
            _extra.Margin = new Padding(0, 8, 0, 0);
            _buttons.Margin = new Padding(0, 14, 0, 0);
            _message.Margin = new Padding(0, 10, 0, 0);
            root.Controls.AddRange(new Control[] { _step, _question, _hint, _extra, _message, _buttons });
            Controls.Add(root);
            // Draws question 1 with no back button, since _history is still empty.
            ShowStep();
        }

        /// <summary>
        /// Wraps a styled button so each screen can give its handlers as plain actions.
        /// </summary>
        private Button Btn(string text, Action click, bool primary = false)
        {
            var b = primary ? UiHelpers.PrimaryButton(text) : UiHelpers.SoftButton(text);
            b.Click += (_, _) => click();
            return b;
        }

        /// <summary>
        /// Redraws the whole dialog from _stepIndex, Result and _history, so callers update that
        /// state first and call this last.
        /// </summary>
        private void ShowStep()
        {
            _buttons.Controls.Clear();
            _extra.Visible = _stepIndex == MistakeStep;
            _message.Text = "";
            _message.ForeColor = UiTheme.TextPrimary;

            if (_stepIndex < Questions.Length)
            {
                _step.Text = $"질문 {_stepIndex + 1} / {Questions.Length}";
                _question.Text = Questions[_stepIndex].Text;
                _hint.Text = Questions[_stepIndex].Hint;
                _buttons.Controls.Add(Btn("예", () => Answer("yes"), primary: true));
                _buttons.Controls.Add(Btn("아니오", () => Answer("no")));
                // Question 2 gets a third answer for a quantity that grew, and question 3 gets a
                // rebate answer; Answer ends the questionnaire on either one.
                if (_stepIndex == 1)
                    _buttons.Controls.Add(Btn("수량이 오히려 늘었어요", () => Answer("more")));
                if (_stepIndex == 2)
                    _buttons.Controls.Add(Btn("판매장려금이에요(물건값과 별도)", () => Answer("rebate")));
            }
            else if (_stepIndex == MistakeStep)
            {
                _step.Text = "잘못 적은 경우 — 두 가지만 더 확인합니다";
                _question.Text = "어떻게 잘못 적었나요?";
                _hint.Text = "착오 외(거래 조건 판단 차이)는 당초 작성일자가 속한 과세기간의 " +
                             "확정신고기한 다음 날부터 1년까지만 고칠 수 있습니다.";
                // Maps the radio pair to a nullable flag: simple gives true, non-simple gives
                // false, and neither gives null.
                _buttons.Controls.Add(Btn("결과 보기", () =>
                    SubmitMistake(_simple.Checked ? true : _nonSimple.Checked ? false : null,
                                  _noInvestigation.Checked), primary: true));
            }
            else // ResultStep
            {
                var r = Result;
                _step.Text = "결과";
                // A Code outcome shows the code and its rule name, Blocked shows a refusal, and
                // any other outcome shows a not-applicable note.
                _question.Text = r.Outcome switch
                {
                    TaxInvoiceModifyAdvisor.Outcome.Code => $"추천 사유: {r.Code} {TaxInvoiceModifyRules.Get(r.Code).Name}",
                    TaxInvoiceModifyAdvisor.Outcome.Blocked => "✖ 수정세금계산서를 발행할 수 없습니다",
                    _ => "ℹ 수정세금계산서 대상이 아닐 수 있습니다",
                };
                _hint.Text = "";
                _message.Text = r.Message +
                    "\n\n이 안내와 금액은 참고용입니다. 실제 가산세와 신고는 세무사와 꼭 확인하세요.";
                _message.ForeColor = r.Outcome == TaxInvoiceModifyAdvisor.Outcome.Blocked
                    ? UiTheme.DangerDark : UiTheme.TextPrimary;
                // Only a Code result gets a pick button, matching the guard in Pick.
                if (r.Outcome == TaxInvoiceModifyAdvisor.Outcome.Code)
                    _buttons.Controls.Add(Btn("이 사유로 선택", Pick, primary: true));
                _buttons.Controls.Add(Btn("처음부터", Restart));
                _buttons.Controls.Add(Btn("닫기", Close));
            }
            // Added after the screen's own buttons, so it always sits last.
            if (_history.Count > 0)
                _buttons.Controls.Add(Btn("← 이전", Back));
        }

        /// <summary>
        /// 질문 버튼을 누른 결과를 답에 넣고, 「예」면 결과로, 「아니오」면 다음 질문으로 넘어갑니다.
        /// </summary>
        internal void Answer(string choice)
        {
            // Any choice other than yes counts as false for the plain flags; more and rebate are
            // handled separately in cases 1 and 2.
            bool yes = choice == "yes";
            // Saved before any change, so Back returns to this exact step even when this answer
            // ends the questionnaire.
            _history.Push((_stepIndex, _answers));
            switch (_stepIndex)
            {
                case 0: _answers = _answers with { CancelledBeforeDelivery = yes }; break;
                case 1:
                    // A grown quantity forces Returned to false, sets QtyIncreased, and goes
                    // straight to the result.
                    _answers = choice == "more"
                        ? _answers with { Returned = false, QtyIncreased = true }
                        : _answers with { Returned = yes };
                    if (choice == "more") { Finish(); return; }
                    break;
                case 2:
                    _answers = choice == "rebate"
                        ? _answers with { PriceOnly = true, Rebate = true }
                        : _answers with { PriceOnly = yes };
                    if (choice == "rebate") { Finish(); return; }
                    break;
                case 3: _answers = _answers with { Duplicate = yes }; break;
                case 4: _answers = _answers with { ExemptAsTaxable = yes }; break;
                case 5:
                    _answers = _answers with { Mistake = yes };
                    // Yes moves on to the mistake checks instead of finishing. No finishes, and
                    // because any earlier yes would already have finished, every question flag is
                    // false at that point.
                    if (yes) { _stepIndex = MistakeStep; ShowStep(); return; }
                    Finish();
                    return;
                default:
                    return;
            }
            // For steps 0–4 the first yes ends the questionnaire, so later flags stay at their
            // defaults. For example, no then yes decides with CancelledBeforeDelivery false and
            // Returned true.
            if (yes) Finish();
            else { _stepIndex++; ShowStep(); }
        }

        internal void SubmitMistake(bool? simple, bool noInvestigation)
        {
            // Built as a candidate, so a NeedMore reply leaves _answers and _history untouched.
            var withMistake = _answers with { SimpleError = simple, NoInvestigation = noInvestigation };
            var r = TaxInvoiceModifyAdvisor.Decide(withMistake, _orgDate, _today);
            // NeedMore keeps the user on this step with the advisor's message in red, and no
            // history entry is made.
            if (r.Outcome == TaxInvoiceModifyAdvisor.Outcome.NeedMore)
            {
                _message.Text = "✖ " + r.Message;
                _message.ForeColor = UiTheme.DangerDark;
                return;
            }
            _history.Push((_stepIndex, _answers));
            _answers = withMistake;
            Result = r;
            _stepIndex = ResultStep;
            ShowStep();
        }

        private void Finish()
        {
            // Decides from the answers as collected; SimpleError and NoInvestigation are never set
            // on this path.
            Result = TaxInvoiceModifyAdvisor.Decide(_answers, _orgDate, _today);
            _stepIndex = ResultStep;
            ShowStep();
        }

        private void Back()
        {
            // Guards direct calls; the back button only appears when history exists.
            if (_history.Count == 0)
                return;
            var (step, answers) = _history.Pop();
            _stepIndex = step;
            _answers = answers;
            // Cleared so a stale result cannot be picked after stepping back.
            Result = null;
            ShowStep();
        }

        private void Restart()
        {
            // Unlike Back, this drops all history, so question 1 shows without a back button; the
            // mistake radios and checkbox keep their checked state.
            _history.Clear();
            _answers = new();
            Result = null;
            _stepIndex = 0;
            ShowStep();
        }

        private void Pick()
        {
            // Requires a Code outcome; otherwise the dialog stays open.
            if (Result is { Outcome: TaxInvoiceModifyAdvisor.Outcome.Code })
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// Exposes the shown question text and the current step to tests.
        /// </summary>
        internal string QuestionForTest => _question.Text;
        internal int StepForTest => _stepIndex;
    }
}
