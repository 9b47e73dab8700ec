using System;
using System.Collections.Generic;

namespace DalviZo.Core
{
    /// <summary>
    /// L형강 (Angle Steel)
    /// </summary>
    public class LSection : SectionProfile
    {
        public override string ShapeType => "L";
        
        /// <summary>L형강 A변 길이 (mm)</summary>
        public double LegALength { get; set; }
        
        /// <summary>L형강 B변 길이 (mm)</summary>
        public double LegBLength { get; set; }
        
        /// <summary>판 두께 (mm)</summary>
        public double Thickness { get; set; }
        
        /// <summary>등변 여부 (LegA == LegB)</summary>
        public bool IsEqual => Math.Abs(LegALength - LegBLength) < 0.01;
        
        /// <summary>
        /// The keys are the property names, so renaming a property also changes what callers look
        /// up.
        /// </summary>
        public override Dictionary<string, double> GetDimensions()
        {
            return new Dictionary<string, double>
            {
                {"LegALength", LegALength},
                {"LegBLength", LegBLength},
                {"Thickness", Thickness}
            };
        }
        
        public override string ToProfileString()
        {
            // Doubles are formatted with the current culture, so a comma may appear as the decimal
            // separator.
            return $"L-{LegALength}x{LegBLength}x{Thickness}";
        }

        /// <summary>
        /// L형강 치수 검증
        /// </summary>
        /// <param name="errorMessage">검증 실패 시 오류 메시지</param>
        /// <returns>검증 결과 (true: 유효, false: 유효하지 않음)</returns>
        public bool Validate(out string? errorMessage)
        {
            // 1. 길이 및 두께 검증: LegALength > 0, LegBLength > 0, Thickness > 0
            if (LegALength <= 0)
            {
                // Each check sets errorMessage before returning false, so out is assigned on every
                // path.
                errorMessage = $"LegALength must be > 0, got: {LegALength}";
                return false;
            }
            if (LegBLength <= 0)
            {
                errorMessage = $"LegBLength must be > 0, got: {LegBLength}";
                return false;
            }
            if (Thickness <= 0)
            {
                errorMessage = $"Thickness must be > 0, got: {Thickness}";
                return false;
            }

            // 2. 두께 vs 길이 검증: Thickness < LegALength, Thickness < LegBLength
            if (Thickness >= LegALength)
            {
                errorMessage = $"Thickness ({Thickness}) must be < LegALength ({LegALength})";
                return false;
            }
            if (Thickness >= LegBLength)
            {
                errorMessage = $"Thickness ({Thickness}) must be < LegBLength ({LegBLength})";
                return false;
            }

            errorMessage = null;
            return true;
        }
        
        public override string ToString()
        {
            // Legs within 0.01 mm of each other count as equal, so 50x50.005 shows as an equal-leg
            // angle.
            string sizeType = IsEqual ? "等辺" : "不等辺";
            return $"L({sizeType}:{LegALength}x{LegBLength}x{Thickness})";
        }
    }
}
