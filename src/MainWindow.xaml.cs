/*
 * Plays an AGL stimulus file as a timed sequence on screen and records the participant's
 * judgements. A constructor strips line breaks from the input into a ".tempAGL" copy.
 * ReadAndDisplay then walks that copy one XML node per step: it reopens the file, reads Steps
 * nodes to get back to its place, acts on that node, and either recurses straight to the next node
 * or starts the shared DispatcherTimer, whose tick calls it again at the saved Steps. Test stimuli
 * show two buttons whose handlers score the answer against the stimulus's valid attribute, time it
 * with the Stopwatch and advance at once. At end of file SaveResults writes counts and answer
 * lists under Documents\AGL Suite\Tests, numbered by a run counter that MakeMyDocsFolder keeps in
 * settings.xml.
 */
namespace AGL_Reader {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Xml;
    using System.IO;
    using System.Windows.Threading;
    using System.Windows.Forms;
    using System.Collections.Generic;
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window {
        
        /// <summary>
        /// One entry per answered test stimulus, true when the judgement matched the stimulus's
        /// valid attribute; unanswered stimuli add nothing, so SaveResults counts misses as
        /// testStimuli minus this list's length.
        /// </summary>
        private System.Collections.Generic.List<bool> answers = new System.Collections.Generic.List<bool>();
        
        /// <summary>
        /// Milliseconds to wait after a stimulus's closing tag, read from the opening tag's
        /// aftertime attribute and used only once the end tag is reached.
        /// </summary>
        private double aftertime;
        
        private bool training;
        
        private System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
        
        /// <summary>
        /// Display duration in milliseconds from the last Phonem or Message opening tag; the text
        /// node that follows is shown for this long.
        /// </summary>
        private double time;
        
        /// <summary>
        /// Path of the stripped ".tempAGL" copy that every ReadAndDisplay call reopens and that
        /// closing the window deletes.
        /// </summary>
        private string file;
        
        /// <summary>
        /// Number of XmlTextReader.Read calls needed to reach the node to handle next; 1 means the
        /// first node of the file.
        /// </summary>
        private int Steps;
        
        private int numStimulus;
        
        private int trainStimuli;
        
        private int testStimuli;
        
        /// <summary>
        /// The current test stimulus's valid attribute, which is the answer the correct button has
        /// to match.
        /// </summary>
        private bool valid;
        
        /// <summary>
        /// Reaction times in milliseconds as text, one per answer, measured from the test
        /// stimulus's closing tag to the click.
        /// </summary>
        private System.Collections.Generic.List<string> answer_times = new System.Collections.Generic.List<string>();
        
        /// <summary>
        /// The reason attribute of each wrongly judged stimulus; an entry is null when that
        /// stimulus had no reason attribute.
        /// </summary>
        private System.Collections.Generic.List<string> reason_false = new System.Collections.Generic.List<string>();
        
        /// <summary>
        /// Run number from settings.xml, used as the suffix of every result file name.
        /// </summary>
        private int numberOfTests;
        
        private System.Diagnostics.Stopwatch swatch = new System.Diagnostics.Stopwatch();
        
        /// <summary>
        /// True while the current stimulus is a test one, so that its closing tag shows and enables
        /// the buttons.
        /// </summary>
        private bool testing = false;
        
        private string content_formatted;
        
        private string reason_wrong;
        
        /// <summary>
        /// AGL_Reader.MainWindow constructor
        /// </summary>
        public MainWindow() {
            this.InitializeComponent();
            this.timer.Tick += new EventHandler(timer_Tick);
            numStimulus = 0;
            trainStimuli = 0;
            testStimuli = 0;
            // GetCommandLineArgs puts the executable path at index 0, so s[1] is the first real
            // argument, the stimulus file; with no argument the process exits with code 1.
            String[] s = System.Environment.GetCommandLineArgs();
            if (s.Length > 1)
            {
                content_formatted = System.IO.File.ReadAllText(s[1]);
                // With line breaks removed, the reader sees no newline-only whitespace nodes
                // between tags, and text inside a tag loses its breaks as well.
                content_formatted = content_formatted.Replace("\r\n", "").Replace("\r", "").Replace("\n", "");
                StreamWriter sw = new StreamWriter(s[1] + ".tempAGL", false);
                sw.Write(content_formatted);
                sw.Close();

                String tempfile = s[1] + ".tempAGL";
                // The walk starts at step 1, the first node; numberOfTests is only loaded from
                // settings.xml by the MakeMyDocsFolder call after this.
                ReadAndDisplay(tempfile, 1);
            }
            else
            {
                System.Environment.Exit(1);
            }
            MakeMyDocsFolder();
        }

        /// <summary>
        /// Same steps as the parameterless constructor, but for the given path; a null or
        /// unreadable path makes ReadAllText throw out of the constructor.
        /// </summary>
        public MainWindow(String path)
        {
            
            this.InitializeComponent();
            this.timer.Tick += new EventHandler(timer_Tick);
            numStimulus = 0;
            trainStimuli = 0;
            testStimuli = 0;
            
            
            
            String s = path;
            
            content_formatted = System.IO.File.ReadAllText(s);
            content_formatted = content_formatted.Replace("\r\n", "").Replace("\r", "").Replace("\n", "");
            StreamWriter sw = new StreamWriter(s + ".tempAGL", false);
            sw.Write(content_formatted);
            sw.Close();

            String tempfile = s + ".tempAGL";
            ReadAndDisplay(tempfile, 1);

            MakeMyDocsFolder();
        }

        /// <summary>
        /// Ensures Documents\AGL Suite\Tests exists and bumps the run counter in Documents\AGL
        /// Suite\settings.xml; with no settings file 1 is written, and a file holding 4 gives
        /// numberOfTests 5 and is rewritten with 5.
        /// </summary>
        private void MakeMyDocsFolder()
        {
            String docPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            docPath += "\\AGL Suite\\Tests";
            if (!Directory.Exists(docPath))
            {
                Directory.CreateDirectory(docPath);
            }
            docPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\AGL Suite";
            
            if (!System.IO.File.Exists(docPath + "\\settings.xml"))
            {
                
                StreamWriter sw = new StreamWriter(docPath + "\\settings.xml");
                sw.Write("<ALG_ini_settings>");
                sw.Write("<NumberOfTestsRun>");
                sw.Write("1");
                sw.Write("</NumberOfTestsRun>");
                sw.Write("</ALG_ini_settings>");
                sw.Close();
                numberOfTests = 1;
            }
            else
            {
                XmlTextReader xReader = new XmlTextReader(docPath + "\\settings.xml");
                while (xReader.Read())
                {
                    if (xReader.Name == "NumberOfTestsRun")
                    {
                        // One more Read moves from the element onto its text node; int.Parse
                        // throws if that text is not an integer, and if no NumberOfTestsRun
                        // element exists numberOfTests stays 0 and 0 is written back.
                        xReader.Read();
                        numberOfTests = int.Parse(xReader.Value);
                        numberOfTests++;
                        break;
                    }
                }
                // The reader must be closed before the StreamWriter below reopens the same file to
                // overwrite it.
                xReader.Close();

                StreamWriter sw = new StreamWriter(docPath + "\\settings.xml");
                sw.Write("<ALG_ini_settings>");
                sw.Write("<NumberOfTestsRun>");
                sw.Write(numberOfTests.ToString());
                sw.Write("</NumberOfTestsRun>");
                sw.Write("</ALG_ini_settings>");
                sw.Close();
                    
            }
        }
        
        

        /// <summary>
        /// On every resize the canvas fills the window, the label spans it at one third of the
        /// height and the buttons sit at two thirds, 50 units either side of centre; at width 800
        /// the false button starts at 450 and the correct button ends at 350.
        /// </summary>
        private void FormSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            mycanv.Width = e.NewSize.Width;
            mycanv.Height = e.NewSize.Height;
            displayLabel.Width = mycanv.Width;
            displayLabel.SetValue(Canvas.LeftProperty, 0.0);
            displayLabel.SetValue(Canvas.TopProperty, e.NewSize.Height / 3);
            correctButton.SetValue(Canvas.TopProperty, e.NewSize.Height / 1.5);
            falseButton.SetValue(Canvas.TopProperty, e.NewSize.Height / 1.5);
            correctButton.SetValue(Canvas.LeftProperty, (e.NewSize.Width / 2.0 - correctButton.Width - 50.0));
            falseButton.SetValue(Canvas.LeftProperty, (e.NewSize.Width / 2.0 + 50.0));
            // A resize hides and disables the judgement buttons, and they stay so until the end
            // of a test stimulus shows them again.
            correctButton.Visibility = Visibility.Hidden;
            falseButton.Visibility = Visibility.Hidden;
            correctButton.IsEnabled = false;
            falseButton.IsEnabled = false;
        }
        
        /// <summary>
        /// Each call handles one node, then starts the timer or recurses. For
        /// &lt;Trial&gt;&lt;Stimulus ...&gt;&lt;Phonem
        /// time="200"&gt;ba&lt;/Phonem&gt;&lt;/Stimulus&gt;&lt;/Trial&gt;: step 1 Trial recurses to
        /// 2; Stimulus starts the intro timer with Steps 3; tick 3 Phonem recurses to 4; text "ba"
        /// shows 200 ms; tick 5 /Phonem recurses to 6; /Stimulus waits aftertime; tick 7 /Trial
        /// recurses to 8, which is EOF.
        /// </summary>
        private void ReadAndDisplay(string AGLFile, int steps)
        {
            displayLabel.Content = "";
            file = AGLFile;
            Steps = steps;
            XmlTextReader reader = new XmlTextReader(AGLFile);
            // A null resolver stops the reader from fetching any external DTD or entity the file
            // refers to.
            reader.XmlResolver = null;



            // The position survives between calls only as this count; reads past the last node
            // leave the reader at EOF.
            for (int i = 0; i < steps; i++)
            {
                reader.Read();
            }

            // Opening and closing Trial tags both match. The callee sets Steps from its parameter
            // before anything else, so the post-increment in the argument does not last; once the
            // call returns this reader still sits on Trial and no later branch acts.
            if (reader.Name == "Trial")
            {
                //displaying trial as nothing, i.e. forget this and continue on the next element
                Steps++;
                ReadAndDisplay(AGLFile, Steps++);
            }

            if (reader.Name == "Stimulus")
            {
                if (reader.NodeType == System.Xml.XmlNodeType.Element)
                {
                    // GetAttribute returns null for a missing attribute, so a missing or malformed
                    // aftertime, training, valid or introtime makes the Parse calls throw.
                    aftertime = double.Parse(reader.GetAttribute("aftertime"));

                    training = bool.Parse(reader.GetAttribute("training"));
                    string training_text;
                    if (training)
                    {
                        training_text = "(Training)";
                        trainStimuli++;
                        testing = false;
                        correctButton.IsEnabled = false;
                        falseButton.IsEnabled = false;
                    }
                    else
                    {
                        // The stopwatch is cleared and the buttons are shown but kept disabled, so
                        // a test stimulus can only be answered after its closing tag.
                        swatch.Stop();
                        swatch.Reset();
                        training_text = "(Testing)";
                        testing = true;
                        testStimuli++;
                        valid = bool.Parse(reader.GetAttribute("valid"));
                        reason_wrong = reader.GetAttribute("reason");
                        correctButton.Visibility = Visibility.Visible;
                        falseButton.Visibility = Visibility.Visible;
                        correctButton.IsEnabled = false;
                        falseButton.IsEnabled = false;
                    }
                    numStimulus++;
                    // Every stimulus is numbered, so a training stimulus that is the third
                    // stimulus reads "Stimulus 3(Training)".
                    displayLabel.Content = "Stimulus " + numStimulus.ToString()+training_text;
                    // The heading stays for introtime ms; the tick then reads the node after the
                    // opening tag.
                    timer.Interval =TimeSpan.FromMilliseconds(double.Parse(reader.GetAttribute("introtime")));
                    timer.Start();
                    Steps++;
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    displayLabel.Content="";
                    // Runs at the closing tag. After "aftertime" the next stimulus starts unless a
                    // button is clicked first. Only a test stimulus shows and enables the buttons.
                    timer.Interval = TimeSpan.FromMilliseconds(aftertime);
                    timer.Start();
                    if (testing)
                    {
                        correctButton.Visibility = Visibility.Visible;
                        falseButton.Visibility = Visibility.Visible;
                        correctButton.IsEnabled = true;
                        falseButton.IsEnabled = true;
                        // The stopwatch restarts here, so a saved reaction time runs from the end
                        // of the stimulus to the click.
                        swatch.Stop();
                        swatch.Reset();
                        swatch.Start();
                    }
                    Steps++;
                }
            }

            // Opening and closing tags of both elements are passed straight over; only the opening
            // tag sets time, which the following text node then uses.
            if (reader.Name == "Phonem" || reader.Name == "Message")
            {
                if (reader.NodeType == System.Xml.XmlNodeType.Element)
                {
                    time =double.Parse(reader.GetAttribute("time"));
                }
                Steps++;
                ReadAndDisplay(AGLFile, Steps++);
            }

            // The text stays on screen for the last time value; Steps then points at the closing
            // tag that the next tick reads.
            if (reader.NodeType == System.Xml.XmlNodeType.Text)
            {
                displayLabel.Content = reader.Value;
                timer.Interval = TimeSpan.FromMilliseconds(time);
                timer.Start();
                Steps++;
            }

            // These nodes have nothing to show and are skipped at once; with line breaks stripped,
            // only spaces or tabs between tags still produce whitespace nodes.
            if (reader.NodeType == System.Xml.XmlNodeType.Whitespace || reader.NodeType == XmlNodeType.XmlDeclaration || reader.NodeType == XmlNodeType.Comment)
            {
                Steps++;
                ReadAndDisplay(AGLFile, Steps++);
            }
            else if (reader.EOF){
                swatch.Reset();
                timer.Stop();
                displayLabel.Content = "END OF TRIAL";
                SaveResults();

                correctButton.Visibility = Visibility.Hidden;
                falseButton.Visibility = Visibility.Hidden;
                correctButton.IsEnabled = false;
                falseButton.IsEnabled = false;
                closeButton.SetValue(Canvas.LeftProperty, (mycanv.Width / 2.0 - closeButton.Width / 2.0));
                // The close button is centred horizontally and placed 40 units below the bottom of
                // the label.
                closeButton.SetValue(Canvas.TopProperty, (double)displayLabel.GetValue(Canvas.TopProperty) + displayLabel.Height +40.0);
                closeButton.Visibility = Visibility.Visible;
                closeButton.IsEnabled = true;
                
            }
            reader.Close();


        }


        private void timer_Tick(object sender, EventArgs e)
        {
            // Each tick resumes the walk at the saved Steps; the branch that handles the node sets
            // the next Interval.
            ReadAndDisplay(file, Steps);
        }

        /// <summary>
        /// Writes test_results_N.xml with the counts, answers_N.txt and answer_times_N.txt with one
        /// line per answer, reasonsfalse entries in reasons_falseN.txt, and synopsis_N.txt with the
        /// counts, where N is numberOfTests. A failing block logs a line to ERROR_LOG_N.txt
        /// instead; the first handler overwrites that log and the later ones append.
        /// </summary>
        private void SaveResults()
        {

            StreamWriter sw;



            
            
            String docPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            docPath += "\\AGL Suite\\Tests";
            try
            {
                sw = new StreamWriter(docPath+"\\test_results_" + numberOfTests.ToString() + ".xml");
                sw.Write("<Results>");
                    sw.Write("<NumberOfStimuli>");
                    sw.Write(numStimulus.ToString());
                    sw.Write("</NumberOfStimuli>");
                    sw.Write("<TrainingStimuli>");
                    sw.Write(trainStimuli.ToString());
                    sw.Write("</TrainingStimuli>");
                    sw.Write("<TestingStimuli>");
                    sw.Write(testStimuli.ToString());
                    sw.Write("</TestingStimuli>");   
                    sw.Write("<CorrectAnswers>");
                    sw.Write(answers.FindAll(x => { return x == true; }).Count);
                    sw.Write("</CorrectAnswers>");
                    sw.Write("<IncorrectAnswers>");
                    sw.Write(answers.FindAll(x => { return x == false; }).Count);
                    sw.Write("</IncorrectAnswers>");
                    sw.Write("<MissedAnswers>");
                    // Missed answers are test stimuli never judged: 10 test stimuli with 8 answers
                    // gives 2.
                    sw.Write((testStimuli - answers.Count).ToString());
                    sw.Write("</MissedAnswers>");
                    sw.Write("<TimeAsReason>");
                    // Only exact matches count: reasons ":time", "letter", "letter" and null give
                    // 1 for time, 2 for letter and 0 for both.
                    sw.Write(reason_false.FindAll(x => x == ":time").Count.ToString());
                    sw.Write("</TimeAsReason>");
                    sw.Write("<LetterAsReason>");
                    sw.Write(reason_false.FindAll(x => x == "letter").Count.ToString());
                    sw.Write("</LetterAsReason>");
                    sw.Write("<BothAsReason>");
                    sw.Write(reason_false.FindAll(x => x == "letter:time").Count.ToString());
                    sw.Write("</BothAsReason>");

                sw.Write("</Results>");
            }
            catch
            {
                sw = new StreamWriter(docPath + "\\ERROR_LOG_" + numberOfTests.ToString() + ".txt");
                sw.WriteLine("An error occured while writing the synopsis XML!");
            }
            sw.Close();

            try
            {
                sw = new StreamWriter(docPath + "\\answers_" + numberOfTests.ToString() + ".txt");
                for (int i = 0; i < answers.Count; i++)
                {
                    sw.WriteLine(answers[i].ToString());
                }
            }
            catch
            {
                sw = new StreamWriter(docPath + "\\ERROR_LOG_" + numberOfTests.ToString() + ".txt", true);
                sw.WriteLine("An error occured while writing the answers!");
            }
            sw.Close();


            try
            {
                sw = new StreamWriter(docPath + "\\answer_times_" + numberOfTests.ToString() + ".txt");
                for (int i = 0; i < answer_times.Count; i++)
                {
                    sw.WriteLine(answer_times[i]);
                }
            }
            catch
            {
                sw = new StreamWriter(docPath + "\\ERROR_LOG_" + numberOfTests.ToString() + ".txt", true);
                sw.WriteLine("An error occured while writing the answer times!");
            }
            sw.Close();

            try
            {
                sw = new StreamWriter(docPath + "\\reasons_false" + numberOfTests.ToString() + ".txt");
                for (int i = 0; i < reason_false.Count; i++)
                {
                    // A null reason makes ToString throw, and the catch then closes the partly
                    // written file before opening the log.
                    sw.WriteLine(reason_false[i].ToString());
                }
            }
            catch
            {
                sw.Close();
                sw = new StreamWriter(docPath + "\\ERROR_LOG_" + numberOfTests.ToString() + ".txt", true);
                sw.WriteLine("The grammar was non-temporal, therefore all the mistakes can be attributed to phonem errors");
            }
            sw.Close();

            try
            {
                // One value per line, in the order stimuli, training, testing, correct, incorrect,
                // missed, time, letter, both.
                sw = new StreamWriter(docPath + "\\synopsis_" + numberOfTests.ToString() + ".txt");
                sw.WriteLine(numStimulus.ToString());
                sw.WriteLine(trainStimuli.ToString());
                sw.WriteLine(testStimuli.ToString());
                sw.WriteLine(answers.FindAll(x => { return x == true; }).Count);
                sw.WriteLine(answers.FindAll(x => { return x == false; }).Count);
                sw.WriteLine(testStimuli - answers.Count);
                sw.WriteLine(reason_false.FindAll(x => x == ":time").Count.ToString());
                sw.WriteLine(reason_false.FindAll(x => x == "letter").Count.ToString());
                sw.WriteLine(reason_false.FindAll(x => x == "letter:time").Count.ToString());
            }
            catch
            {
                sw = new StreamWriter(docPath + "\\ERROR_LOG_" + numberOfTests.ToString() + ".txt", true);
                sw.WriteLine("An error occured while writing the synopsis .txt!");
            }
            sw.Close();

        }

        /// <summary>
        /// Pressing correct is right exactly when the stimulus is valid, so valid itself is the
        /// score; a wrong score also records the stimulus's reason.
        /// </summary>
        private void correctButton_Click(object sender, RoutedEventArgs e)
        {
            // Stopping the timer cuts the aftertime wait short; the ReadAndDisplay call below
            // moves on at once and restarts the timer.
            timer.Stop();
            answers.Add(valid);
            if (answers[answers.Count - 1] == false)
                {
                    reason_false.Add(reason_wrong);
                }
            
            swatch.Stop();
            answer_times.Add(swatch.ElapsedMilliseconds.ToString());
            swatch.Reset();
            ReadAndDisplay(file, Steps);
        }

        /// <summary>
        /// The false button scores the inverse of valid, so it is right when the stimulus is not
        /// valid.
        /// </summary>
        private void falseButton_Click(object sender, RoutedEventArgs e)
        {
            timer.Stop();
            answers.Add(!valid);
            if (answers[answers.Count - 1] == false)
                {
                    reason_false.Add(reason_wrong);
                }
            
            swatch.Stop();
            answer_times.Add(swatch.ElapsedMilliseconds.ToString());
            swatch.Reset();
            ReadAndDisplay(file, Steps);
        }

        private void FormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // file is the stripped copy, so the input file itself is kept.
            File.Delete(file);
            timer.Stop();
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            // Deletes the stripped copy and stops the timer before the window closes.
            File.Delete(file);
            timer.Stop();
            Close();
        }
    }
}
